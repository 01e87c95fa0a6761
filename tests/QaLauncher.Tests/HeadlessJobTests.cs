/*
 * One test a job of the console flow: the launcher exe runs as a tester would start it, against the
 * stand-in server.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace ProjectTD.QaLauncher.Tests
{
    [CollectionDefinition("stub")]
    public sealed class StubCollection : ICollectionFixture<StubFixture> { }

    [Collection("stub")]
    public sealed class HeadlessJobTests
    {
        readonly StubFixture stub;
        public HeadlessJobTests(StubFixture stub) { this.stub = stub; }

        static string Level(string root, string build) => File.ReadAllText(Path.Combine(root, build, "data", "level.txt"));

        [Fact]
        public void InstallsTheCurrentBuildAndUploadsItsReport()
        {
            string root = stub.Root();
            var run = stub.Headless(root, stub.Server.Issue("install", 30), "--no-launch");
            Assert.Equal(0, run.Exit);
            Assert.Contains("RESULT Ready: Ready to play. Build 2.0.", run.Output);
            Assert.StartsWith("level 2", Level(root, "demo-2.0"));
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(stub.Server.Data, "reports", "demo-2.0"), "*.zip", SearchOption.AllDirectories));
        }

        [Fact]
        public void InstallsANamedBuildAndRefusesAnUnknownOne()
        {
            string root = stub.Root(), code = stub.Server.Issue("named", 30);
            var run = stub.Headless(root, code, "--no-launch", "--build", "1.0");
            Assert.Contains("RESULT Ready: Ready to play. Build 1.0.", run.Output);
            Assert.StartsWith("level 1", Level(root, "demo-1.0"));
            run = stub.Headless(root, code, "--no-launch", "--build", "9.9");
            Assert.Equal(4, run.Exit);
            Assert.Contains("RESULT Failed: The server lists no build '9.9' for", run.Output);
        }

        [Fact]
        public void RepairFetchesDamagedAndMissingFiles()
        {
            string root = stub.Root(), code = stub.Server.Issue("repair", 30);
            stub.Headless(root, code, "--no-launch");
            File.WriteAllText(Path.Combine(root, "demo-2.0", "data", "level.txt"), "broken");
            File.Delete(Path.Combine(root, "demo-2.0", "Game.exe"));
            var run = stub.Headless(root, code, "--no-launch", "--repair");
            Assert.Equal(0, run.Exit);
            Assert.StartsWith("level 2", Level(root, "demo-2.0"));
            Assert.True(File.Exists(Path.Combine(root, "demo-2.0", "Game.exe")));
            Assert.True(LauncherState.Load(root).Verified);
        }

        [Fact]
        public void InstallsIntoAChosenFolderAndMovesIt()
        {
            string root = stub.Root(), code = stub.Server.Issue("move", 30);
            string first = Path.Combine(root, "first"), second = Path.Combine(root, "second");
            Directory.CreateDirectory(first);
            Directory.CreateDirectory(second);
            var run = stub.Headless(root, code, "--no-launch", "--install-dir", first);
            Assert.Equal(0, run.Exit);
            string installed = Directory.GetFiles(first, "level.txt", SearchOption.AllDirectories).Single();

            run = stub.Headless(root, code, "--no-launch", "--move-to", second);
            Assert.Equal(0, run.Exit);
            Assert.False(File.Exists(installed));
            Assert.StartsWith("level 2", File.ReadAllText(Directory.GetFiles(second, "level.txt", SearchOption.AllDirectories).Single()));

            string notAFolder = Path.Combine(root, "launcher.json");
            run = stub.Headless(root, code, "--no-launch", "--move-to", notAFolder);
            Assert.Equal(4, run.Exit);
            Assert.Contains("RESULT Failed: ", run.Output);
        }

        [Fact]
        public void StartsTheGameAfterInstall()
        {
            string root = stub.Root();
            var run = stub.Headless(root, stub.Server.Issue("launch", 30));
            Assert.Equal(0, run.Exit);
            StubFixture.AssertGameStarted(root, "demo-2.0");
        }

        [Fact]
        public void AskForACodeAndKeepTheGivenOne()
        {
            string root = stub.Root();
            var run = stub.Headless(root, null, "--no-launch");
            Assert.Equal(2, run.Exit);
            Assert.Contains("RESULT NeedCode: Paste the access code", run.Output);

            run = stub.Headless(root, stub.Server.Issue("late", -1), "--no-launch");
            Assert.Equal(2, run.Exit);
            Assert.Contains("RESULT NeedCode: Your access code expired on", run.Output);

            string old = stub.Server.Issue("swap", 30);
            stub.Server.Issue("swap", 30);
            run = stub.Headless(root, old, "--no-launch");
            Assert.Contains("RESULT NeedCode: This access code was replaced by a newer one.", run.Output);

            stub.Headless(root, stub.Server.Issue("saved", 30), "--no-launch");
            run = stub.Headless(root, null, "--no-launch");
            Assert.Equal(0, run.Exit);
            Assert.Contains("RESULT Ready", run.Output);
        }

        [Fact]
        public void UpdatesReusingTheFilesOnDisk()
        {
            string root = stub.Root(), code = stub.Server.Issue("update", 30);
            stub.Headless(root, code, "--no-launch", "--build", "demo-1.0");
            var run = stub.Headless(root, code, "--no-launch");
            Assert.Contains("Build 2.0.", run.Output);
            Assert.False(Directory.Exists(Path.Combine(root, "demo-1.0")));
            var reports = Directory.GetFiles(Path.Combine(stub.Server.Data, "reports", "demo-2.0"), "*.zip", SearchOption.AllDirectories);
            Assert.Contains(reports.Select(ReportJson), json => json.Contains("\"kind\":\"update\"") && !json.Contains("\"reused\":0"));
        }

        static string ReportJson(string zip)
        {
            using (var archive = ZipFile.OpenRead(zip))
            using (var reader = new StreamReader(archive.Entries.First(e => e.Name == "report.json").Open()))
                return reader.ReadToEnd().Replace(" ", "");
        }

        [Fact]
        public void PlaysTheInstalledBuildWhenTheServerIsUnreachable()
        {
            string root = stub.Root();
            stub.Headless(root, stub.Server.Issue("offline", 30), "--no-launch");
            var run = StubFixture.Run("--headless", "--no-launch", "--root", root, "--server", "http://127.0.0.1:9");
            Assert.Equal(4, run.Exit);
            Assert.Contains("RESULT ReadyOffline: Could not reach the update server (no connection). You can play the installed build.", run.Output);
        }

        [Fact]
        public void ResumesAnInterruptedDownload()
        {
            string root = stub.Root(), code = stub.Server.Issue("resume", 30);
            var run = stub.Headless(root, code, "--no-launch", "--fail-after-bytes", "300000", "--connections", "1");
            Assert.Equal(4, run.Exit);
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(root, "demo-2.0"), "*.part", SearchOption.AllDirectories));
            run = stub.Headless(root, code, "--no-launch", "--connections", "3");
            Assert.Equal(0, run.Exit);
            Assert.StartsWith("level 2", Level(root, "demo-2.0"));
        }

        [Fact]
        public void UninstallRemovesTheBuildsAndTheLauncherData()
        {
            string root = stub.Root();
            stub.Headless(root, stub.Server.Issue("uninstall", 30), "--no-launch");
            // Without --yes a headless run cannot ask: refused, nothing removed.
            var run = StubFixture.RunExe(StubFixture.LauncherExe, root, "--uninstall", "--headless", "--root", root);
            Assert.Equal(64, run.Exit);
            Assert.True(File.Exists(Path.Combine(root, "launcher.json")));
            run = StubFixture.Run("--uninstall", "--yes", "--headless", "--root", root);
            Assert.Equal(0, run.Exit);
            Assert.False(Directory.Exists(Path.Combine(root, "demo-2.0")));
            Assert.False(File.Exists(Path.Combine(root, "launcher.json")));
        }

        [Fact]
        public void RefusesBadOptions()
        {
            Assert.Equal(64, StubFixture.Run("--headless", "--colour", "red").Exit);
            Assert.Equal(64, StubFixture.Run("--code", "abc").Exit);
            Assert.Equal(64, StubFixture.Run("--headless", "--server", "http://example.com").Exit);
        }
    }
}
