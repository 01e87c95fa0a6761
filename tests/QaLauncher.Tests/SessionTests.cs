/*
 * The rules the jobs rest on, through Session as Program and MainForm use it, and the jobs that
 * need the launcher exe somewhere of its own: self-update and self-install.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ProjectTD.QaLauncher.Tests
{
    /// <summary>
    /// Checks the launcher's Session against the shared StubServer for four cases: code expiry
    /// warnings, build pinning, index signatures and chunk checks. It also runs copies of
    /// QaLauncher.exe under mono to test self-update and self-install. Open gives each session a
    /// new root and a newly issued code, and it requires the first Refresh to succeed. The process
    /// tests run a copy made by CopyLauncher, so replacing or installing the exe never touches the
    /// fixture's build. WaitForExit then holds the test until the launcher that the run restarted
    /// or started has gone.
    /// </summary>
    [Collection("stub")]
    public sealed class SessionTests
    {
        /// <summary>
        /// Injected through the "stub" collection, so every test here talks to one server and must
        /// rely on its own root and code to stay independent.
        /// </summary>
        readonly StubFixture stub;
        public SessionTests(StubFixture stub) { this.stub = stub; }

        async Task<Session> Open(string code)
        {
            // --no-self-update keeps Session from replacing the launcher, and --no-launch keeps it
            // from starting the game.
            var s = new Session(Options.Parse(new[] { "--headless", "--server", stub.Server.Url, "--root", stub.Root(),
                "--code", code, "--no-self-update", "--no-launch" }));
            // Refresh reports a problem as a message, so null means the code was accepted and the
            // index loaded.
            Assert.Null(await s.Refresh(_ => { }, CancellationToken.None));
            return s;
        }

        /// <summary>
        /// Passes false for Install's flag and drops every progress report.
        /// </summary>
        static Task<FlowResult> Install(Session s, BuildEntry entry) => s.Install(entry, false, _ => { }, CancellationToken.None);

        [Fact]
        public async Task WarnsWhenTheCodeExpiresSoon()
        {
            // The code is issued for only 2 days, unlike the 30-day codes elsewhere, so the
            // install's Detail must carry the expiry warning.
            using (var s = await Open(stub.Server.Issue("expiring", 2)))
                Assert.StartsWith("Your access code expires on", (await Install(s, s.SelectedCurrent)).Detail);
        }

        [Fact]
        public async Task PinHoldsAutoUpdateAndAnotherEditionClearsIt()
        {
            using (var s = await Open(stub.Server.Issue("pin", 30)))
            {
                // Installs demo-1.0 explicitly rather than the selected current build, so the pin
                // below names the build actually installed.
                Assert.Equal(Outcome.Ready, (await Install(s, s.Index.Find("demo-1.0"))).Outcome);
                s.State.PinnedBuild = "demo-1.0";
                // With the pin set, auto-update is refused; clearing the pin alone makes it
                // allowed again.
                Assert.False(s.ShouldAutoUpdate(s.SelectedCurrent, false));
                s.State.PinnedBuild = null;
                Assert.True(s.ShouldAutoUpdate(s.SelectedCurrent, false));

                s.State.PinnedBuild = "demo-1.0";
                // Switching to the Full edition must drop the pin and move the current build to
                // full-5.0; auto-update is still expected to be false there.
                s.SelectEdition("Full");
                Assert.Null(s.State.PinnedBuild);
                Assert.Equal("full-5.0", s.SelectedCurrent.Build);
                Assert.False(s.ShouldAutoUpdate(s.SelectedCurrent, false));
                Assert.Equal("Ready to play. Build 5.0.", (await Install(s, s.SelectedCurrent)).Message);
            }
        }

        [Fact]
        public async Task RefusesAnIndexThatIsAlteredOrSignedWithAnUnknownKey()
        {
            using (var s = await Open(stub.Server.Issue("signature", 30)))
            {
                // Fetches the raw signed index with a 1 MiB limit (1048576 = 1024 × 1024 bytes).
                string json = await s.Api.GetText("v1/index", 1048576, CancellationToken.None);
                string keysJson;
                // The keys come from a resource embedded in the launcher's assembly.
                using (var r = new StreamReader(typeof(Session).Assembly.GetManifestResourceStream("publisher-keys.json")))
                    keysJson = r.ReadToEnd();
                var keys = IndexSigning.ParseKeys(keysJson);
                Assert.NotNull(IndexSigning.Verify(json, keys));

                // The envelope's "index" field holds the signed payload as base64. The test
                // decodes it, changes "2.0" to "9.0" and re-encodes it without re-signing, so
                // Verify must throw.
                var envelope = QaFormat.Json().Deserialize<Dictionary<string, object>>(json);
                string payload = Encoding.UTF8.GetString(Convert.FromBase64String((string)envelope["index"]));
                envelope["index"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.Replace("\"2.0\"", "\"9.0\"")));
                Assert.Throws<SignatureException>(() => IndexSigning.Verify(QaFormat.Json().Serialize(envelope), keys));

                // An empty key set must also throw, even for the untouched index.
                Assert.Throws<SignatureException>(() => IndexSigning.Verify(json, new Dictionary<string, byte[]>()));
            }
        }

        [Fact]
        public async Task GivesUpOnAPieceThatFailsItsCheckEachRound()
        {
            using (var s = await Open(stub.Server.Issue("piece", 30)))
            {
                string json = await s.Api.GetText("v1/builds/demo-1.0.json", 1048576, CancellationToken.None);
                Manifest m = Manifest.Parse(json);
                // Edits the first chunk's expected hash in the parsed manifest while the server
                // keeps sending the unchanged bytes.
                m.Files[0].Chunks[0].Hash = new string('0', 64);
                // Builds an Installer from the session's parts so that it installs from the edited
                // manifest instead of fetching its own.
                var installer = new Installer(s.State, s.Api, s.Home, s.Log, _ => { });
                var e = await Assert.ThrowsAsync<InvalidDataException>(() => installer.Install(m, json, CancellationToken.None));
                Assert.Contains("failed their check again and again", e.Message);
                // A failed install must leave InstalledBuild unset.
                Assert.Null(s.State.InstalledBuild);
            }
        }

        /// <summary>A copy of the launcher with its config and kernel32 stand-in, in a folder of its own.</summary>
        string CopyLauncher()
        {
            // Eight hex digits of a GUID give each copy a new folder under Work.
            string dir = Path.Combine(stub.Work, "exe-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            foreach (string name in new[] { "QaLauncher.exe", "QaLauncher.exe.config", "libkernel32.so" })
                File.Copy(Path.Combine(Path.GetDirectoryName(StubFixture.LauncherExe), name), Path.Combine(dir, name));
            return Path.Combine(dir, "QaLauncher.exe");
        }

        [Fact]
        public void UpdatesItselfFromTheIndexOrFromAnIndexItCannotRead()
        {
            string changed = Path.Combine(stub.Work, "changed-launcher.exe");
            // The changed launcher is the original bytes plus one trailing zero byte, so a byte
            // comparison shows which exe is on disk.
            File.WriteAllBytes(changed, File.ReadAllBytes(StubFixture.LauncherExe).Concat(new byte[] { 0 }).ToArray());
            // Repeats for index formats 1 and 2. Each format gets its own server with its own data
            // folder and a single Demo 2.0 build, and the server offers the changed launcher.
            foreach (string format in new[] { "1", "2" })
                using (var server = new StubServer(Path.Combine(stub.Work, "stub-format-" + format), changed,
                    new[] { "Demo:2.0:" + Path.Combine(stub.Work, "v2") }, "--index-format", format))
                {
                    string exe = CopyLauncher();
                    // Self-update is left on here, so the run must find the changed launcher and
                    // replace itself.
                    var run = StubFixture.RunExe(exe, null, "--headless", "--root", stub.Root(), "--server", server.Url,
                        "--code", server.Issue("update", 30), "--no-launch");
                    Assert.Equal(0, run.Exit);
                    Assert.Contains("RESULT Restarting", run.Output);
                    Assert.Equal(File.ReadAllBytes(changed), File.ReadAllBytes(exe));
                    // The previous exe must be kept beside the new one as launcher.old.exe.
                    Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(exe), "launcher.old.exe")));
                    WaitForExit(exe);
                }
        }

        [Fact]
        public void InstallsItselfIntoTheDefaultHomeAndUninstalls()
        {
            string home = Path.Combine(stub.Work, "user-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            string installed = Path.Combine(home, ".local", "share", "ProjectTD", "QaLauncher", "QaLauncher.exe");
            // Mono keeps the CurrentUser registry as folders under ~/.mono/registry, so the
            // uninstall key can be checked as a directory.
            string key = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows",
                "currentversion", "uninstall", "projecttd.qalauncher");
            Directory.CreateDirectory(home);

            // With a new HOME and no options, the copy installs itself under the default home and
            // exits with 0.
            Assert.Equal(0, StubFixture.RunExe(CopyLauncher(), home).Exit);
            Assert.True(File.Exists(installed));
            Assert.True(Directory.Exists(key));
            WaitForExit(installed);

            // The copy runs with what it was installed with: its install queues and sends a report.
            string reports = Path.Combine(stub.Server.Data, "reports", "demo-2.0");
            // Reports from other tests in the collection may already exist on the shared server,
            // so the test counts them before the run.
            int sent = Directory.Exists(reports) ? Directory.GetFiles(reports, "*.zip", SearchOption.AllDirectories).Length : 0;
            // No --root is given, so the installed copy uses its default root under the new home.
            var run = StubFixture.RunExe(installed, home, "--headless", "--server", stub.Server.Url,
                "--code", stub.Server.Issue("self-installed", 30), "--no-launch");
            Assert.Contains("RESULT Ready", run.Output);
            Assert.Equal(sent + 1, Directory.GetFiles(reports, "*.zip", SearchOption.AllDirectories).Length);

            // --uninstall must remove both the install folder and the registry key.
            Assert.Equal(0, StubFixture.RunExe(installed, home, "--uninstall", "--yes", "--headless").Exit);
            Assert.False(Directory.Exists(Path.GetDirectoryName(installed)));
            Assert.False(Directory.Exists(key));
        }

        /// <summary>Waits for the launcher the run started from that exe (the restart or the installed copy).</summary>
        static void WaitForExit(string exe)
        {
            // Polls up to 120 times at 500 ms, about 60 s. pgrep -f matches the full command line
            // containing the exe path and exits nonzero once none match. If the process is still
            // running after the last try, the method simply returns.
            for (int i = 0; i < 120; i++)
            {
                using (var p = Process.Start(new ProcessStartInfo("pgrep", "-f \"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
                {
                    p.WaitForExit();
                    if (p.ExitCode != 0) return;
                }
                Thread.Sleep(500);
            }
        }
    }
}
