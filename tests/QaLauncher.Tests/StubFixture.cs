/*
 * Starts the stand-in server of stubs/ on a free loopback port with two demo builds and one full
 * build, and runs the launcher as the tester would: mono QaLauncher.exe with its options.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ProjectTD.QaLauncher.Tests
{
    public sealed class StubFixture : IDisposable
    {
        public static readonly string Repo = FindRepo();
        public static readonly string LauncherExe = Path.Combine(Repo, "src", "bin", "Release", "net48", "QaLauncher.exe");
        static readonly string ServerExe = Path.Combine(Repo, "stubs", "StubServer", "bin", "Release", "net48", "StubServer.exe");
        static readonly string GameExe = Path.Combine(Repo, "stubs", "StubGame", "bin", "Release", "net48", "StubGame.exe");

        /// <summary>
        /// Each fixture gets its own folder under the temp directory, named with a GUID, so
        /// separate runs never share files, and Dispose removes everything beneath it.
        /// </summary>
        public readonly string Work = Path.Combine(Path.GetTempPath(), "qa-tests-" + Guid.NewGuid().ToString("N"));
        public readonly StubServer Server;

        public StubFixture()
        {
            Directory.CreateDirectory(Work);
            // Builds three game folders with seeds 1, 2 and 3, so each one's level.txt differs
            // while their shared.pak files match.
            string v1 = GameFolder("v1", 1), v2 = GameFolder("v2", 2), full = GameFolder("full", 3);
            // Each build is passed as channel, version and folder separated by colons; the window
            // test expects the Demo 2.0 build to be installed as the current one.
            Server = new StubServer(Path.Combine(Work, "stub"), LauncherExe,
                new[] { "Demo:2.0:" + v2, "Demo:1.0:" + v1, "Full:5.0:" + full });
        }

        /// <summary>A game folder: the stand-in game, a shared file, and a file of its own.</summary>
        string GameFolder(string name, int seed)
        {
            string dir = Path.Combine(Work, name);
            Directory.CreateDirectory(Path.Combine(dir, "data"));
            File.Copy(GameExe, Path.Combine(dir, "Game.exe"));
            // The fixed seed 7 makes shared.pak byte-identical in every folder, so only level.txt
            // tells the builds apart.
            var random = new Random(7);
            byte[] shared = new byte[700000];
            random.NextBytes(shared);
            File.WriteAllBytes(Path.Combine(dir, "data", "shared.pak"), shared);
            // With seed 2 the file is "level 2\n" repeated 40000 times, 320000 bytes, about half
            // the size of shared.pak.
            File.WriteAllText(Path.Combine(dir, "data", "level.txt"), string.Concat(Enumerable.Repeat("level " + seed + "\n", 40000)));
            return dir;
        }

        /// <summary>Waits up to 10 s for the stand-in game of that build to record that it started.</summary>
        public static void AssertGameStarted(string root, string build)
        {
            string log = Path.Combine(root, build, "started.log");
            // Polls up to 100 times at 100 ms, about 10 s, and stops early once the log exists;
            // the assert after it fails if the game never wrote it.
            for (int i = 0; i < 100 && !File.Exists(log); i++) Thread.Sleep(100);
            Xunit.Assert.True(File.Exists(log));
        }

        /// <summary>
        /// Returns a fresh path under Work with 8 hex characters of a GUID; the directory is not
        /// created here, so the launcher starts from an empty root.
        /// </summary>
        public string Root() => Path.Combine(Work, "home-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        public static (int Exit, string Output) Run(params string[] args) => RunExe(LauncherExe, null, args);

        /// <summary>Runs the given launcher exe; a home replaces HOME and clears DISPLAY.</summary>
        public static (int Exit, string Output) RunExe(string exe, string home, params string[] args)
        {
            // Every argument is wrapped in double quotes so paths with spaces reach the launcher
            // as single arguments.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            if (home != null) { psi.EnvironmentVariables["HOME"] = home; psi.EnvironmentVariables["DISPLAY"] = ""; }
            using (var p = Process.Start(psi))
            {
                // Stderr is drained asynchronously while stdout is read, so a full stderr pipe
                // cannot block the child while this thread waits on stdout.
                var error = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                // ReadToEnd returns only when stdout closes; the 180 s wait then covers a child
                // that lingers, which is killed, and the output read so far goes into the
                // exception.
                if (!p.WaitForExit(180000)) { p.Kill(); throw new TimeoutException(output); }
                // Stderr is appended after all of stdout, not interleaved with it.
                return (p.ExitCode, output + error.Result);
            }
        }

        /// <summary>The launcher's headless run against this server, with the given code and root.</summary>
        public (int Exit, string Output) Headless(string root, string code, params string[] more)
        {
            var args = new[] { "--headless", "--server", Server.Url, "--root", root }.ToList();
            // A null code leaves out --code entirely rather than passing an empty value.
            if (code != null) { args.Add("--code"); args.Add(code); }
            args.AddRange(more);
            return Run(args.ToArray());
        }

        public void Dispose()
        {
            Server.Dispose();
            // Only IOException is swallowed, so a locked file left behind does not fail the run;
            // other errors still surface.
            try { Directory.Delete(Work, true); } catch (IOException) { }
        }

        static string FindRepo()
        {
            // Walks up from the test binaries' folder until it finds a parent holding "stubs";
            // TrimEnd makes GetDirectoryName go up a level even when the path ends in a slash.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }
    }

    public sealed class StubServer : IDisposable
    {
        static readonly string Exe = Path.Combine(StubFixture.Repo, "stubs", "StubServer", "bin", "Release", "net48", "StubServer.exe");
        public readonly string Data, Url;
        readonly Process process;

        public StubServer(string data, string launcher, string[] builds, params string[] options)
        {
            Data = data;
            // Binding port 0 lets the OS pick a free loopback port; the listener is stopped so the
            // server process can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://127.0.0.1:" + port;
            // Build strings are quoted, but extra options are appended as given, separated by
            // spaces.
            string args = "--port " + port + " --data \"" + data + "\" --launcher \"" + launcher + "\""
                + string.Concat(builds.Select(b => " --build \"" + b + "\"")) + " " + string.Join(" ", options);
            process = Process.Start(new ProcessStartInfo("mono", "\"" + Exe + "\" " + args)
            {
                UseShellExecute = false, RedirectStandardOutput = true
            });
            // Blocks until the server's first stdout line; requiring it to start with "Serving"
            // keeps tests from sending requests before the server is ready, and a process that
            // exits first yields null and throws.
            string line = process.StandardOutput.ReadLine();
            if (line == null || !line.StartsWith("Serving")) throw new InvalidOperationException("The stand-in server did not start.");
        }

        /// <summary>Issues a new code for the tester through the server's own command.</summary>
        public string Issue(string tester, int days)
        {
            // Runs the server exe a second time against the same data folder to issue a code; the
            // tester and day count are not quoted.
            var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" --data \"" + Data + "\" --issue " + tester + " " + days)
            {
                UseShellExecute = false, RedirectStandardOutput = true
            };
            // The issued code is the trimmed whole of that process's stdout.
            using (var p = Process.Start(psi)) { string code = p.StandardOutput.ReadToEnd().Trim(); p.WaitForExit(); return code; }
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited, so that
            // case is ignored.
            try { process.Kill(); process.WaitForExit(5000); } catch (InvalidOperationException) { }
        }
    }
}
