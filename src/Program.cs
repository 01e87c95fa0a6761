/*
 * Parses the command line, then lets only one launcher per home folder run, using a named mutex
 * built from a hash of that folder. An interactive run started outside its home copies itself
 * there and restarts the copy with the same settings. Otherwise the launcher uninstalls, runs the
 * console flow or opens the main window. The console flow refreshes from the server, sends queued
 * reports, picks a build, can change where the game lives, installs, prints one RESULT line and
 * returns a matching exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ProjectTD.QaLauncher
{
    /// <summary>Hand-parsed command line. No third-party argument library.</summary>
    internal sealed class Options
    {
        public bool Headless;
        public bool NoLaunch;
        public bool NoSelfUpdate;
        public bool AfterUpdate;
        public bool Wait;
        public bool Uninstall;
        public bool Yes;
        public bool Repair;

        public string Root;
        public string Server;
        public string Code;
        public string Build;
        public string InstallDir;
        public string MoveTo;
        /// <summary>
        /// -1 is the value when --fail-after-bytes is absent; any parsed number replaces it.
        /// </summary>
        public long FailAfterBytes = -1;
        /// <summary>
        /// Connections and StallSeconds stay 0 unless their options are given.
        /// </summary>
        public int Connections;
        public int StallSeconds;

        public static Options Parse(string[] args)
        {
            var o = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                // Next reads the option's value and moves i past it, so the loop skips it; for
                // ["--code","abc"] it returns args[1] with i=1, and the loop's i++ moves on to 2.
                string Next()
                {
                    if (i + 1 >= args.Length) throw new ArgumentException(args[i] + " needs a value.");
                    return args[++i];
                }
                switch (args[i])
                {
                    case "--headless": o.Headless = true; break;
                    case "--no-launch": o.NoLaunch = true; break;
                    case "--no-self-update": o.NoSelfUpdate = true; break;
                    case "--after-update": o.AfterUpdate = true; break;
                    case "--wait": o.Wait = true; break;
                    case "--uninstall": o.Uninstall = true; break;
                    case "--yes": o.Yes = true; break;
                    case "--repair": o.Repair = true; break;
                    // Paths are made absolute against the current directory at parse time, so a
                    // relative --root means the same folder to a restarted copy.
                    case "--root": o.Root = Path.GetFullPath(Next()); break;
                    case "--server": o.Server = Next(); break;
                    case "--code": o.Code = Next(); break;
                    case "--build": o.Build = Next(); break;
                    case "--install-dir": o.InstallDir = Path.GetFullPath(Next()); break;
                    case "--move-to": o.MoveTo = Path.GetFullPath(Next()); break;
                    // Bad or out-of-range numbers throw here; Main catches every parse exception
                    // and exits with 64.
                    case "--fail-after-bytes": o.FailAfterBytes = long.Parse(Next(), CultureInfo.InvariantCulture); break;
                    case "--connections": o.Connections = int.Parse(Next(), CultureInfo.InvariantCulture); break;
                    case "--stall-seconds": o.StallSeconds = int.Parse(Next(), CultureInfo.InvariantCulture); break;
                    // Any unrecognised token, including a stray value without its option, ends
                    // parsing with an error.
                    default: throw new ArgumentException("Unknown option " + args[i] + ".");
                }
            }
            if (o.Code != null && !o.Headless) throw new ArgumentException("--code is only accepted with --headless.");
            if (o.Server != null)
            {
                var uri = new Uri(o.Server);
                if (uri.Scheme != "https" && !(uri.Scheme == "http" && uri.IsLoopback))
                    throw new ArgumentException("--server must be https (or http on this PC).");
            }
            return o;
        }

        /// <summary>The arguments a restarted launcher gets, so it behaves the same.</summary>
        public string ToArguments(bool afterUpdate)
        {
            // A restart always gets --wait, so the new process waits up to 15 seconds for the
            // mutex this one still holds. Only headless, no-launch, root and server carry over.
            // Root is quoted because it may contain spaces.
            var a = new List<string> { "--wait" };
            if (Headless) a.Add("--headless");
            if (NoLaunch) a.Add("--no-launch");
            if (Root != null) { a.Add("--root"); a.Add("\"" + Root + "\""); }
            if (Server != null) { a.Add("--server"); a.Add(Server); }
            if (afterUpdate) a.Add("--after-update");
            return string.Join(" ", a);
        }
    }

    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Options options;
            try { options = Options.Parse(args); }
            catch (Exception e) { return Fail(false, e.Message, 64); }

            string home = options.Root ?? Setup.DefaultHome;
            string mutexName;
            // Lowercasing makes the same folder in any casing give the same mutex. Only the first
            // 16 characters of the hash string are used, which keeps backslashes out of the name
            // after the Local\ prefix, so the lock applies to the current session only.
            using (var sha = SHA256.Create())
                mutexName = "Local\\ProjectTD.QaLauncher." +
                    QaFormat.Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(home.ToLowerInvariant()))).Substring(0, 16);

            using (var mutex = new Mutex(false, mutexName))
            {
                bool owns;
                // Without --wait the call only tests the lock. An AbandonedMutexException means
                // the last owner exited without releasing the mutex, and this thread still gets
                // it, so the run goes on.
                try { owns = mutex.WaitOne(options.Wait ? 15000 : 0); }
                catch (AbandonedMutexException) { owns = true; }
                if (!owns)
                {
                    if (!options.Headless)
                        MessageBox.Show("The launcher is already running.", "Probably Doomed! TD (QA)",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Exit code 5 means another launcher already holds this home folder.
                    return 5;
                }
                // ReleaseMutex is only reached when the lock is held, and it runs on every return
                // or exception from Run.
                try { return Run(options, home); }
                finally { mutex.ReleaseMutex(); }
            }
        }

        private static int Run(Options options, string home)
        {
            // Leftovers are removed first, before any install or restart.
            Session.RemoveLeftoverLauncher(home);

            // Run from the versioned install, not from the download.
            bool elsewhere = !string.Equals(Path.GetDirectoryName(Setup.OwnPath),
                Path.GetFullPath(home).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            // Only an interactive run in the default home that is not uninstalling copies itself.
            // Headless, --root and --uninstall runs stay where they are.
            if (!options.Headless && options.Root == null && !options.Uninstall && elsewhere)
            {
                try
                {
                    string installed = Setup.Install(home);
                    var psi = new ProcessStartInfo(installed, options.ToArguments(false))
                    {
                        UseShellExecute = false,
                        WorkingDirectory = home
                    };
                    // This process then returns 0, which frees the mutex for the copy that is
                    // waiting on it.
                    Process.Start(psi);
                    return 0;
                }
                catch (Exception e)
                {
                    return Fail(false, "The launcher could not install itself: " + e.Message, 4);
                }
            }

            // Uninstall is checked before headless, so --uninstall with --headless still
            // uninstalls and sends its errors to the console.
            if (options.Uninstall) return Uninstall(options, home);
            if (options.Headless) return Headless(options);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (var session = new Session(options))
            {
                // A window run in the default home registers again each time. A failure here is
                // only logged, and the window still opens.
                if (options.Root == null)
                    try { Setup.Install(home); }
                    catch (Exception e) { session.Log.Write("Registration: " + e.Message); }
                // Application.Run blocks until the form closes, and only then is the session
                // disposed.
                Application.Run(new MainForm(session));
            }
            return 0;
        }

        private static int Uninstall(Options options, string home)
        {
            // --yes skips the question. Answering No exits with 0 and changes nothing. A headless
            // run cannot ask, so without --yes it is refused with 64 and changes nothing.
            if (!options.Yes && options.Headless) return Fail(true, "--uninstall with --headless needs --yes.", 64);
            if (!options.Yes && MessageBox.Show(
                    "Remove Probably Doomed! TD (QA) and its downloaded builds from this PC?\n\n" +
                    "Your saved commanders and settings stay.",
                    "Probably Doomed! TD (QA)", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return 0;
            try
            {
                Setup.Uninstall(home, LauncherState.Load(home), options.Root == null, options.Root == null);
                if (!options.Headless)
                    MessageBox.Show("Probably Doomed! TD (QA) was removed.", "Probably Doomed! TD (QA)",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }
            catch (Exception e)
            {
                return Fail(options.Headless, "Uninstall failed: " + e.Message + "\nClose the game and try again.", 4);
            }
        }

        private static int Headless(Options options)
        {
            using (var session = new Session(options))
            {
                if (options.Code != null) session.SetCode(options.Code);
                // Starting at MinValue makes the first update print at once. Later updates print
                // at most once every 2 seconds and the rest are dropped: updates at 0 s, 1 s and
                // 2.5 s print the first and third.
                var last = DateTime.MinValue;
                Action<InstallProgress> show = p =>
                {
                    if ((DateTime.UtcNow - last).TotalSeconds < 2) return;
                    last = DateTime.UtcNow;
                    Console.WriteLine(p.Text);
                };
                // The async calls are blocked on here. A non-null result skips the build choice
                // and install and is reported as it is.
                FlowResult result = session.Refresh(show, CancellationToken.None).GetAwaiter().GetResult();
                // A failed report upload is only logged and never changes the exit code.
                try { session.SendQueuedReports(CancellationToken.None).GetAwaiter().GetResult(); }
                catch (Exception e) { session.Log.Write("Reports not sent: " + e.Message); }

                if (result == null)
                {
                    // Without --build the session's current selection is used. Otherwise the first
                    // build of the selected edition whose Build or Version equals the given text
                    // is used.
                    BuildEntry target = options.Build == null
                        ? session.SelectedCurrent
                        : session.Index.BuildsForEdition(session.State.SelectedEdition).FirstOrDefault(
                            b => b.Build == options.Build || b.Version == options.Build);
                    if (target != null && (options.InstallDir != null || options.MoveTo != null))
                    {
                        // The plan is fetched only to get the manifest's total size, which the
                        // chosen folder is checked against.
                        var plan = session.Plan(target, CancellationToken.None).GetAwaiter().GetResult();
                        // When both are given, --move-to wins over --install-dir.
                        string chosen = options.MoveTo ?? options.InstallDir;
                        string root = Setup.RootForChosenFolder(chosen, plan.Manifest, plan.Manifest.TotalSize, out string why);
                        if (root == null)
                        {
                            Console.WriteLine("RESULT Failed: " + why);
                            return 4;
                        }
                        // An existing install is moved and then Repair is set, so Install below
                        // runs with repair=true. With nothing installed, the new root is only
                        // saved to state and the install lands there.
                        if (options.MoveTo != null && session.InstalledManifest != null)
                        {
                            session.MoveInstall(root, show, CancellationToken.None).GetAwaiter().GetResult();
                            options.Repair = true;
                        }
                        else
                        {
                            session.State.GameRoot = root;
                            session.State.Save();
                        }
                    }
                    // When no build is found, the message names either the edition or the
                    // requested build and edition.
                    result = target == null
                        ? new FlowResult { Outcome = Outcome.Failed, Message = "The server lists no " +
                            (options.Build == null ? QaEdition.Label(session.State.SelectedEdition)
                                                   : "build '" + options.Build + "' for " +
                                                     QaEdition.Label(session.State.SelectedEdition)) + "." }
                        : session.Install(target, options.Repair, show, CancellationToken.None).GetAwaiter().GetResult();
                    if (target != null)
                    {
                        try { session.SendQueuedReports(CancellationToken.None).GetAwaiter().GetResult(); }
                        catch (Exception e) { session.Log.Write("Reports not sent: " + e.Message); }
                    }
                }
                // Scripts can parse the line, for example "RESULT Ready: ..."; the outcome name
                // comes from the enum.
                Console.WriteLine("RESULT " + result.Outcome + ": " + result.Message);
                // Exit codes are 0 for Ready (launching unless --no-launch) and for Restarting, 2
                // for NeedCode and 4 for any other outcome. Parse errors give 64 and a busy home
                // gives 5.
                switch (result.Outcome)
                {
                    case Outcome.Ready:
                        if (!options.NoLaunch) session.Launch();
                        return 0;
                    case Outcome.Restarting: return 0;
                    case Outcome.NeedCode: return 2;
                    default: return 4;
                }
            }
        }

        private static int Fail(bool headless, string message, int code)
        {
            // Parse errors pass false here, so where they go depends only on whether the session
            // is interactive.
            if (headless || !Environment.UserInteractive) Console.Error.WriteLine(message);
            else MessageBox.Show(message, "Probably Doomed! TD (QA)", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return code;
        }
    }
}
