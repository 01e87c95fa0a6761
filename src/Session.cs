/*
 * Holds the shared state of one launcher run and drives its steps: refreshing the signed version
 * index, planning and installing a build, updating the launcher itself, moving the game folder and
 * starting the game. The constructor loads the saved LauncherState, the installed manifest and the
 * publisher keys embedded in the executable. Later steps read and write State and call State.Save
 * after changes. Refresh has to succeed first, because Index stays null until then and
 * SelectedCurrent and ShouldAutoUpdate look entries up in it. Refresh and Install turn access,
 * server and data errors into a FlowResult for the tester, and install outcomes are queued as
 * reports and sent in the background.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ProjectTD.QaLauncher
{
    /// <summary>
    /// Disposing a Session disposes its Api, so Api.Http is no longer usable afterwards, including
    /// for any report send still running in the background.
    /// </summary>
    internal sealed class Session : IDisposable
    {
        /// <summary>
        /// Launcher data folder: the Root option when given, otherwise Setup.DefaultHome. The log,
        /// the state, the installed manifest path and the report queue are all given this folder.
        /// </summary>
        public readonly string Home;
        public readonly LauncherState State;
        public readonly Log Log;
        public readonly Api Api;
        public readonly Options Options;
        /// <summary>
        /// Keys parsed from the resource compiled into the executable. IndexSigning.Verify checks
        /// every fetched index against them, so the server cannot supply keys of its own.
        /// </summary>
        private readonly Dictionary<string, byte[]> trustedKeys;

        /// <summary>
        /// Null until Refresh succeeds. A failed refresh leaves the previous value in place.
        /// </summary>
        public VersionIndex Index;
        /// <summary>
        /// Manifest of the build on disk, or null when none is installed. It is read in the
        /// constructor and replaced only after a successful Install.
        /// </summary>
        public Manifest InstalledManifest;
        /// <summary>
        /// Hash of the running executable. Refresh compares it with the launcher hash the index
        /// names to decide whether to update itself.
        /// </summary>
        public string OwnSha256;
        private readonly LauncherReports reports;

        public Session(Options options)
        {
            Options = options;
            Home = options.Root ?? Setup.DefaultHome;
            Directory.CreateDirectory(Home);
            Log = new Log(Home);
            State = LauncherState.Load(Home);
            // With an explicit root, the game also goes under that root unless the saved state
            // already names a game folder. Without one, GameRoot stays null until Install chooses
            // it.
            if (options.Root != null && State.GameRoot == null) State.GameRoot = Home;

            // A code given as an option takes precedence over the saved one. Refresh answers
            // NeedCode while the resulting Code is null.
            Api = new Api(options.Server ?? "https://qa.studio.example",
                          options.Code ?? AccessCode.Unprotect(State.Access));
            // Zero or a negative value keeps the Api's own stall timeout.
            if (options.StallSeconds > 0) Api.StallTimeout = TimeSpan.FromSeconds(options.StallSeconds);

            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("publisher-keys.json"))
            using (StreamReader r = new StreamReader(s))
                trustedKeys = IndexSigning.ParseKeys(r.ReadToEnd());   // list compiled into this executable only

            OwnSha256 = QaFormat.Sha256OfFile(Setup.OwnPath);
            InstalledManifest = Installer.LoadInstalledManifest(Home, State);
            reports = new LauncherReports(Home, Log);
        }

        /// <summary>
        /// Sends whatever reports are queued, using the Api's HTTP client and the currently
        /// installed manifest.
        /// </summary>
        public Task SendQueuedReports(CancellationToken ct) => reports.SendQueued(State, InstalledManifest, Api.Http, ct);

        // ----- access -----------------------------------------------------

        public string Code => Api.Code;

        /// <summary>
        /// The new code applies to the live Api at once and is saved in protected form, so the next
        /// start uses it too.
        /// </summary>
        public void SetCode(string code)
        {
            Api.Code = code;
            State.Access = AccessCode.Protect(code);
            State.Save();
        }

        // ----- editions and versions --------------------------------------

        public BuildEntry InstalledEntry => InstalledManifest is null
            ? null
            : (State.InstalledEntry?.Build == InstalledManifest.Build
               ? State.InstalledEntry
               : Index?.Find(InstalledManifest.Build));

        /// <summary>
        /// Null while Index is null, or when the index has no current build for the selected
        /// edition.
        /// </summary>
        public BuildEntry SelectedCurrent => Index?.CurrentForEdition(State.SelectedEdition);

        public void SelectEdition(string edition)
        {
            if (!QaEdition.IsKnown(edition)) throw new ArgumentException("Unknown QA build edition.", nameof(edition));
            // Choosing the same edition again keeps the pin. Switching clears it, so a pin made
            // under the previous edition does not carry over.
            if (State.SelectedEdition == edition) return;
            State.SelectedEdition = edition;
            State.PinnedBuild = null;
            State.Save();
        }

        /// <summary>
        /// True only for the current build of the selected edition when it is not installed yet and
        /// the installed build belongs to that edition. Nothing is installed automatically when no
        /// build, or a build of another edition, is on disk. The pin clause blocks only while the
        /// installed build is the pinned one and is still listed. Example: pin B1, B1 installed and
        /// listed, current B2 gives false; once B1 leaves the index it gives true.
        /// </summary>
        public bool ShouldAutoUpdate(BuildEntry entry, bool isInstalled)
        {
            string pin = State.PinnedBuild;
            return entry != null && !isInstalled
                && entry.Build == SelectedCurrent?.Build
                && InstalledManifest != null && InstalledEntry?.Edition == State.SelectedEdition
                && (pin == null || pin == entry.Build || Index.Find(pin) == null || InstalledManifest.Build != pin);
        }

        /// <summary>
        /// Needs the verified flag, an installed manifest and path, and the game executable present
        /// on disk. A repair and MoveInstall both clear Verified, which turns this off.
        /// </summary>
        public bool CanPlay => State.Verified && InstalledManifest != null
            && State.InstalledPath != null
            && File.Exists(QaFormat.Resolve(State.InstalledPath, InstalledManifest.Exe));

        // ----- plain-language refusals ------------------------------------

        public static string DenialText(string reason, string code, DateTime? expired = null)
        {
            // Maps a server refusal reason to tester text. Any other reason, including "missing"
            // and "malformed", gets the paste prompt. For "expired" the date comes from the server
            // when given, else from the code itself, shown as a local short date in the current
            // culture.
            switch (reason)
            {
                case "expired":
                    return string.Format(CultureInfo.CurrentCulture,
                        "Your access code expired on {0:d}. Ask the developer for a new one and paste it here.",
                        (expired ?? AccessCode.Expiry(code)).ToLocalTime());
                case "replaced":
                    return "This access code was replaced by a newer one. Paste the newest code the developer sent you.";
                case "unknown":
                    return "This access code is not valid (any more). Ask the developer for access.";
                default:
                    return "Paste the access code or the whole link the developer sent you.";
            }
        }

        public static async Task<T> WithAccessRetry<T>(Func<Task<T>> call, Action<InstallProgress> progress, CancellationToken ct)
        {
            // Refusals other than expired, malformed and missing are asked again every 10 seconds,
            // for up to 7 calls: 6 waits, about one minute. Those three reasons, and the seventh
            // refusal, propagate at once. Cancelling during a wait throws.
            for (int attempt = 1; ; attempt++)
            {
                try { return await call().ConfigureAwait(false); }
                catch (AccessDeniedException e) when (e.Reason != "expired" && e.Reason != "malformed"
                                                      && e.Reason != "missing" && attempt < 7)
                {
                    progress?.Invoke(new InstallProgress { Text = "Checking your access code again..." });
                    await Task.Delay(TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
                }
            }
        }

        static string ServerProblem(TransientException e)
        {
            // Any cause not listed here is worded as a slow server, including the "damaged" cause
            // that DownloadLauncher throws.
            switch (e.Cause)
            {
                case "offline": return "Could not reach the update server (no connection).";
                case "busy": return "The update server is busy.";
                case "conflict": return "The update server had a temporary conflict.";
                default: return "The update server is too slow (a VPN can cause this).";
            }
        }

        /// <summary>
        /// When the installed build is playable, an outage is not fatal: ReadyOffline lets the
        /// tester start it. Otherwise the result is Failed, with a connection hint only for the
        /// "offline" cause.
        /// </summary>
        internal FlowResult Offline(string what, TransientException e)
        {
            Log.Write(what + ": " + e.Message);
            if (CanPlay)
                return new FlowResult
                {
                    Outcome = Outcome.ReadyOffline,
                    Message = ServerProblem(e) + " You can play the installed build."
                };
            string message = e.Cause == "offline"
                ? "No connection to the update server. Check your internet connection and try again."
                : ServerProblem(e) + " Try again in a moment.";
            return new FlowResult { Outcome = Outcome.Failed, Message = message, Detail = e.Message };
        }

        internal static async Task<T> WithConnectionRetry<T>(Func<bool, Task<T>> call, string what,
            Action<InstallProgress> progress, Log log, CancellationToken ct)
        {
            // Makes at most three calls: the first on the usual connection, the next two with
            // fresh set to true. Each wait is the exception's RetryAfter capped at 10 s, else 1 s
            // and then 2 s. Example: a RetryAfter of 30 s waits 10 s. Without one, the first
            // failure waits 1 s. The third failure propagates.
            for (int attempt = 0; ; attempt++)
            {
                try { return await call(attempt > 0).ConfigureAwait(false); }
                catch (TransientException e) when (attempt < 2)
                {
                    TimeSpan delay = TimeSpan.FromSeconds(Math.Min(10, e.RetryAfter?.TotalSeconds ?? attempt + 1));
                    log?.Write(what + ": " + e.Message + " Asking again on a fresh connection in "
                               + delay.TotalSeconds.ToString("0") + " s.");
                    progress?.Invoke(new InstallProgress
                    {
                        Text = ServerProblem(e) + " Trying again in " + Math.Ceiling(delay.TotalSeconds).ToString("0") + " s..."
                    });
                    await Task.Delay(delay, ct).ConfigureAwait(false);
                }
            }
        }

        // ----- the refresh step --------------------------------------------

        public async Task<FlowResult> Refresh(Action<InstallProgress> progress, CancellationToken ct)
        {
            // Without a code, no request is made.
            if (Code is null)
                return new FlowResult { Outcome = Outcome.NeedCode, Message = DenialText("missing", null) };
            progress(new InstallProgress { Text = "Checking for updates..." });
            try
            {
                // Connection retries run inside each access retry, so one access attempt can make
                // up to three requests. The index text is capped at 1048576 bytes.
                string json = await WithAccessRetry(() => WithConnectionRetry(
                    (fresh) => Api.GetText("v1/index", 1048576, ct, fresh),
                    "Version index", progress, Log, ct), progress, ct).ConfigureAwait(false);
                // Index is assigned only after the signature checks out against the embedded keys.
                Index = IndexSigning.Verify(json, trustedKeys);
            }
            catch (AccessDeniedException e)
            {
                return new FlowResult { Outcome = Outcome.NeedCode, Message = DenialText(e.Reason, Code, e.Expired) };
            }
            catch (UnsupportedFormatException e) when (e.LauncherSha256 != null
                                                       && !Options.NoSelfUpdate && !Options.AfterUpdate
                                                       && e.LauncherSha256 != OwnSha256)
            {
                // This launcher is too old for the current index format, and the server names
                // its replacement: update instead of refusing.
                progress(new InstallProgress { Text = "Updating the launcher..." });
                // Restarting tells the caller that a new launcher process has been started.
                if (await UpdateSelf(e.LauncherSha256, e.LauncherSize, progress, ct).ConfigureAwait(false))
                    return new FlowResult { Outcome = Outcome.Restarting };
                return new FlowResult
                {
                    Outcome = Outcome.Failed,
                    Message = "This launcher is out of date and could not update itself. Download the launcher again from your access link."
                };
            }
            catch (TransientException e) { return Offline("Version index", e); }
            catch (Exception e) when (e is SignatureException || e is UnsupportedFormatException
                                      || e is NotFoundException || e is InvalidDataException)
            {
                // Bad signatures, unknown formats, missing resources and unreadable data do not
                // get better with retries, so the tester is pointed to a fresh launcher download.
                Log.Write("Version index: " + e.Message);
                return new FlowResult
                {
                    Outcome = Outcome.Failed,
                    Message = "This launcher cannot read the current builds. Download the launcher again from your access link.",
                    Detail = e.Message
                };
            }

            // AfterUpdate is set on the process that UpdateSelf starts, so a launcher just updated
            // does not try to update again even if the hashes still differ.
            if (!Options.NoSelfUpdate && Index.LauncherSha256 != OwnSha256 && !Options.AfterUpdate)
            {
                progress(new InstallProgress { Text = "Updating the launcher..." });
                if (await UpdateSelf(Index.LauncherSha256, Index.LauncherSize, progress, ct).ConfigureAwait(false))
                    return new FlowResult { Outcome = Outcome.Restarting };
                // If the update could not be applied: run the current build anyway.
            }
            // Null means the index is current and nothing needs to be shown.
            return null;
        }

        // ----- installing ---------------------------------------------------

        public async Task<InstallPlan> Plan(BuildEntry entry, CancellationToken ct, Action<InstallProgress> progress = null)
        {
            InstallPlan plan = new InstallPlan { Entry = entry };
            // For the build already installed, nothing is fetched: the manifest on disk is reused,
            // and QuickCheck decides whether files must be downloaded again.
            if (InstalledManifest != null && InstalledManifest.Build == entry.Build)
            {
                plan.Manifest = InstalledManifest;
                plan.ManifestJson = File.ReadAllText(Installer.InstalledManifestPath(Home));
                // An empty list from QuickCheck counts as installed, and DownloadBytes is then
                // zero.
                plan.IsInstalled = Installer.QuickCheck(InstalledManifest, State).Count == 0;
                plan.DownloadBytes = plan.IsInstalled ? 0 : Installer.DownloadSize(plan.Manifest, InstalledManifest, State);
                return plan;
            }
            // The download is capped at the manifest size that the signed index gives.
            byte[] json = await WithAccessRetry(() => WithConnectionRetry(
                (fresh) => Api.GetBytes("v1/builds/" + entry.Build + ".json", entry.ManifestSize, ct, freshConnection: fresh),
                "Manifest", progress, Log, ct), progress, ct).ConfigureAwait(false);
            // Length and hash must both match the index entry, which binds the manifest to the
            // signed index. Any difference refuses the install.
            if (json.Length != entry.ManifestSize || QaFormat.Sha256Of(json) != entry.ManifestSha256)
                throw new InvalidDataException("The build's file list does not match the signed version index.");
            plan.ManifestJson = Encoding.UTF8.GetString(json);
            plan.Manifest = Manifest.Parse(plan.ManifestJson);
            // A manifest with the right hash that names another build is refused as well.
            if (plan.Manifest.Build != entry.Build)
                throw new InvalidDataException("The build's file list names another build.");
            // The size is measured against the installed manifest and state, not against an empty
            // folder.
            plan.DownloadBytes = Installer.DownloadSize(plan.Manifest, InstalledManifest, State);
            return plan;
        }

        public async Task<FlowResult> Install(BuildEntry entry, bool repair, Action<InstallProgress> progress, CancellationToken ct)
        {
            InstallPlan plan;
            // ArgumentException is mapped here too, and reaches the tester as a refused build with
            // the exception type as Detail.
            try { plan = await Plan(entry, ct, progress).ConfigureAwait(false); }
            catch (AccessDeniedException e) { return new FlowResult { Outcome = Outcome.NeedCode, Message = DenialText(e.Reason, Code, e.Expired) }; }
            catch (TransientException e) { return Offline("Manifest", e); }
            catch (Exception e) when (e is InvalidDataException || e is UnsupportedFormatException
                                      || e is NotFoundException || e is ArgumentException)
            {
                Log.Write("Manifest refused: " + e.Message);
                return new FlowResult
                {
                    Outcome = Outcome.Failed,
                    Message = "Build " + entry.Version + " cannot be installed: " + e.Message + " Tell the developer.",
                    Detail = e.GetType().Name
                };
            }

            // An intact install needs no work unless a repair is asked for.
            if (plan.IsInstalled && !repair)
                return Ready();

            // The first install picks and saves a game folder. Later installs keep it, but refuse
            // when the manifest's paths would not fit under it.
            if (State.GameRoot == null)
            {
                State.GameRoot = Setup.ChooseGameRoot(Home, plan.Manifest);
                Directory.CreateDirectory(State.GameRoot);
                State.Save();
                Log.Write("Games go to " + State.GameRoot);
            }
            else if (!Setup.PathFits(State.GameRoot, plan.Manifest))
            {
                return new FlowResult
                {
                    Outcome = Outcome.Failed,
                    Message = "Build " + entry.Version + " has file paths too long for " + State.GameRoot
                              + ". Uninstall and install again to move the game to a shorter folder, and tell the developer."
                };
            }

            // The attempt id stays the same across repeated tries at one build and changes only
            // for another build, so reports of retries share an id. It is the first 16 of the 32
            // hex digits of a new GUID.
            if (State.InstallAttemptBuild != entry.Build)
            {
                State.InstallAttempt = Guid.NewGuid().ToString("N").Substring(0, 16);
                State.InstallAttemptBuild = entry.Build;
                State.Save();
            }

            Installer installer = new Installer(State, Api, Home, Log, progress)
            {
                FailAfterBytes = Options.FailAfterBytes
            };
            // Zero keeps the installer's own connection count.
            if (Options.Connections > 0) installer.Connections = Options.Connections;
            // CanPlay turns false as soon as a repair starts.
            if (repair) { State.Verified = false; State.Save(); }

            try
            {
                await installer.Install(plan.Manifest, plan.ManifestJson, ct).ConfigureAwait(false);
                // The entry is saved only after the installer returned without throwing.
                State.InstalledEntry = entry;
                State.Save();
            }
            catch (AccessDeniedException e)
            {
                // Every failure path below queues a report before returning or rethrowing, so
                // failed installs are reported too.
                QueueReport(installer.Stats, entry.Build);
                return new FlowResult { Outcome = Outcome.NeedCode, Message = DenialText(e.Reason, Code, e.Expired) };
            }
            catch (NotFoundException e)
            {
                Log.Write(e.Message);
                QueueReport(installer.Stats, entry.Build);
                return new FlowResult
                {
                    Outcome = Outcome.Failed,
                    Message = "Build " + entry.Version + " was replaced on the server while it downloaded. Check for updates again: what was downloaded is kept."
                };
            }
            catch (InsufficientSpaceException e)
            {
                QueueReport(installer.Stats, entry.Build);
                return new FlowResult { Outcome = Outcome.Failed, Message = e.Message };
            }
            catch (OperationCanceledException) { QueueReport(installer.Stats, entry.Build); throw; }
            catch (TransientException e) { QueueReport(installer.Stats, entry.Build); return Offline("Install", e); }
            catch (Exception e)
            {
                // Any other failure is logged in full, with the exception type as Detail.
                Log.Write("Install failed: " + e);
                QueueReport(installer.Stats, entry.Build);
                return new FlowResult
                {
                    Outcome = Outcome.Failed,
                    Message = "The download did not finish: " + e.Message,
                    Detail = e.GetType().Name
                };
            }

            // Changes only on success. After any failure above it still names the previous build.
            InstalledManifest = plan.Manifest;
            Log.Write("Installed " + entry.Build + ": " + installer.Stats.Kind + ", "
                      + Installer.Gb(installer.Stats.DownloadedBytes) + " GB downloaded, "
                      + Installer.Gb(installer.Stats.ReusedBytes) + " GB reused, "
                      + installer.Stats.Seconds.ToString("0") + " s.");
            QueueReport(installer.Stats, entry.Build);
            // Uninstall registration is updated only for the default home, not when running from
            // an explicit root.
            if (Options.Root == null) Setup.UpdateRegistration(entry.Version, plan.Manifest.TotalSize);
            return Ready();
        }

        FlowResult Ready()
        {
            FlowResult r = new FlowResult { Outcome = Outcome.Ready, Message = "Ready to play. Build " + InstalledManifest.Version + "." };
            // The expiry the server reported takes precedence over the one read from the code.
            DateTime expires = Api.AccessExpires ?? AccessCode.Expiry(Code);
            // Warns when less than 5 days remain, counted from now in UTC. An expiry already
            // passed gives a negative span and also warns. Example: expiry in 3 days adds the
            // Detail line.
            if (expires - DateTime.UtcNow < TimeSpan.FromDays(5))
                r.Detail = string.Format(CultureInfo.CurrentCulture,
                    "Your access code expires on {0:d}. Ask the developer for a new one before then.", expires.ToLocalTime());
            return r;
        }

        void QueueReport(InstallStats stats, string build)
        {
            // A successful repair that downloaded nothing is not reported.
            if (stats.DownloadedBytes == 0 && stats.Result == "ok" && stats.Kind == "repair") return;
            reports.Queue(LauncherReports.Describe(stats, build, State.InstallAttempt, OwnSha256, Api, State));
            // Sending starts without being awaited, so the install result returns at once.
            Task.Run(DrainReportsInBackground);
        }

        /// <summary>
        /// Uses no cancellation token, so a send goes on after the tester cancels. Failures are
        /// only logged.
        /// </summary>
        async Task DrainReportsInBackground()
        {
            try { await SendQueuedReports(CancellationToken.None).ConfigureAwait(false); }
            catch (Exception e) { Log.Write("Reports not sent: " + e.Message); }
        }

        internal static async Task DownloadLauncher(Api api, string sha256, long size, string part,
            Action<InstallProgress> progress, Log log, CancellationToken ct)
        {
            for (int attempt = 0; ; attempt++)
            {
                // Each try resumes from the bytes already in the part file, capped at size, so the
                // count shown never exceeds the total.
                long done = File.Exists(part) ? Math.Min(size, new FileInfo(part).Length) : 0;
                void Progress()
                {
                    progress?.Invoke(new InstallProgress
                    {
                        Text = "Updating the launcher: " + (done / 1048576.0).ToString("0.0") + " of " + (size / 1048576.0).ToString("0.0") + " MB",
                        Done = done, Total = size
                    });
                }
                try
                {
                    Progress();
                    // onDiscarded subtracts bytes the transfer discards, so the progress shown does
                    // not run ahead of the file.
                    await api.DownloadResumable("v1/launcher/" + sha256 + ".exe", part, expectedLength: size,
                        onBytes: (bytes) => { done += bytes; Progress(); },
                        ct: ct, freshConnection: attempt > 0,
                        onDiscarded: (bytes) => done -= bytes).ConfigureAwait(false);
                    // The whole file is hashed after the transfer. On a mismatch the part file is
                    // deleted, so the next try starts from zero under the same retry rules as a
                    // dropped connection.
                    if (QaFormat.Sha256OfFile(part) != sha256)
                    {
                        File.Delete(part);
                        done = 0;
                        // The same type as a transfer checked against the index: nothing was left to mend.
                        throw new TransientException("damaged", "The launcher download did not match its signed hash.");
                    }
                    return;
                }
                catch (TransientException e) when (attempt < 2)
                {
                    // At most three tries. The wait is RetryAfter when given, not capped here,
                    // else 1 s and then 2 s.
                    TimeSpan wait = e.RetryAfter ?? TimeSpan.FromSeconds(attempt + 1);
                    log?.Write("Launcher download: " + e.Message + " Resume on a fresh connection in "
                               + wait.TotalSeconds.ToString("0") + " s.");
                    progress?.Invoke(new InstallProgress
                    {
                        Text = e.Cause == "damaged"
                            ? "Launcher download failed its check. Downloading again in " + Math.Ceiling(wait.TotalSeconds).ToString("0") + " s."
                            : "Launcher connection problem. Retrying in " + Math.Ceiling(wait.TotalSeconds).ToString("0") + " s; your progress is kept.",
                        Done = done, Total = size
                    });
                    await Task.Delay(wait, ct).ConfigureAwait(false);
                }
            }
        }

        private async Task<bool> UpdateSelf(string sha256, long size, Action<InstallProgress> progress, CancellationToken ct)
        {
            string own = Setup.OwnPath;
            string dir = Path.GetDirectoryName(own);
            // The part file is named after the hash, so a later try for the same launcher resumes
            // it, while another hash starts a file of its own.
            string fresh = Path.Combine(dir, "launcher-" + sha256 + ".part");
            string old = Path.Combine(dir, "launcher.old.exe");
            try
            {
                await DownloadLauncher(Api, sha256, size, fresh, progress, Log, ct).ConfigureAwait(false);
                // The running file is renamed to launcher.old.exe before the new one takes its
                // name. If that second move fails, the old file is moved back, so the launcher
                // path still holds an executable.
                if (File.Exists(old)) File.Delete(old);
                File.Move(own, old);
                try { File.Move(fresh, own); }
                catch { File.Move(old, own); throw; }
                Log.Write("Launcher updated to " + sha256.Substring(0, 12) + "; restarting.");
                // The new process gets the same options plus afterUpdate, which makes its Refresh
                // skip the self-update check.
                Process.Start(new ProcessStartInfo(own, Options.ToArguments(afterUpdate: true))
                {
                    UseShellExecute = false,
                    WorkingDirectory = dir
                });
                return true;
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                Log.Write("Launcher update failed: " + e.Message);
                try { if (File.Exists(fresh)) File.Delete(fresh); } catch (IOException) { }
                return false;
            }
        }

        // ----- moving an installed game to another folder -------------------

        public async Task MoveInstall(string newRoot, Action<InstallProgress> progress, CancellationToken ct)
        {
            string oldRoot = State.GameRoot;
            Installer installer = new Installer(State, Api, Home, Log, progress);
            // Leftovers are cleaned up first. Then the move is refused if any other owned folder
            // still exists under the old root, since only the installed folder is moved.
            installer.CleanUp();
            string folder = State.InstalledFolder;
            string other = State.OwnedFolders.FirstOrDefault(
                (f) => !f.Equals(folder, StringComparison.OrdinalIgnoreCase) && Directory.Exists(Path.Combine(oldRoot, f)));
            if (other != null)
                throw new IOException(Path.Combine(oldRoot, other) + " is still in use; close programs using it and try again.");
            string source = Path.Combine(oldRoot, folder);
            string target = Path.Combine(newRoot, folder);
            // An existing target is never merged into.
            if (Directory.Exists(target))
                throw new IOException(target + " already exists; choose another folder.");

            await installer.WaitUntilGameClosed(source, ct).ConfigureAwait(false);
            bool copied = false;
            // Same path root, compared ignoring case: a plain Directory.Move. Otherwise the files
            // are copied into target plus ".moving", which is renamed at the end, so target never
            // holds a partial copy.
            if (string.Equals(Path.GetPathRoot(source), Path.GetPathRoot(target), StringComparison.OrdinalIgnoreCase))
                Directory.Move(source, target);
            else
            {
                // Another drive: copy file by file, only then remove the old copy.
                string staging = target + ".moving";
                // A staging folder left by an interrupted move is removed first.
                if (Directory.Exists(staging)) DeleteTree(staging);
                try
                {
                    string[] files = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
                    long total = files.Sum((f) => new FileInfo(f).Length), done = 0;
                    foreach (string file in files)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Strips the source path and its separator. Example: source D:\Games\B1
                        // and file D:\Games\B1\data\a.pak give data\a.pak.
                        string relative = file.Substring(source.Length + 1);
                        string destination = Path.Combine(staging, relative);
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        File.Copy(file, destination, true);
                        done += new FileInfo(file).Length;
                        progress(new InstallProgress
                        {
                            Text = "Moving the game: " + Installer.Gb(done) + " of " + Installer.Gb(total) + " GB",
                            Done = done, Total = total, InstalledPlayable = false
                        });
                    }
                    // On any failure or cancellation before this rename completes, the catch below
                    // removes the staging copy and the source stays as it was.
                    Directory.Move(staging, target);
                }
                catch { try { if (Directory.Exists(staging)) DeleteTree(staging); } catch (Exception) { } throw; }
                copied = true;
            }
            // State points to the new root before the old copy is deleted, so a failed delete
            // leaves only leftovers, never a state naming a removed folder. Clearing Verified
            // turns CanPlay off after a move.
            State.GameRoot = newRoot;
            State.Verified = false;
            State.Save();
            if (copied)
                try { DeleteTree(source); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                { Log.Write("The old copy in " + source + " could not be removed completely: " + e.Message); }
            // The old root is removed only when it is empty and is not the launcher's home.
            if (!string.Equals(Path.GetFullPath(oldRoot), Path.GetFullPath(Home), StringComparison.OrdinalIgnoreCase)
                && Directory.Exists(oldRoot) && !Directory.EnumerateFileSystemEntries(oldRoot).Any())
                Directory.Delete(oldRoot);
            Log.Write("Moved " + folder + " from " + oldRoot + " to " + newRoot + ".");
        }

        static void DeleteTree(string path)
        {
            // Attributes are reset first, because Directory.Delete fails on read-only files.
            foreach (string file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                File.SetAttributes(file, FileAttributes.Normal);
            Directory.Delete(path, recursive: true);
        }

        /// <summary>
        /// Deletes a launcher.old.exe left in the given folder by a self-update. Any error is
        /// ignored.
        /// </summary>
        public static void RemoveLeftoverLauncher(string home)
        {
            try
            {
                string old = Path.Combine(home, "launcher.old.exe");
                if (File.Exists(old)) File.Delete(old);
            }
            catch (Exception) { }
        }

        internal ProcessStartInfo CreateLaunchInfo()
        {
            // Starts the manifest's executable, resolved against the installed path, with that
            // folder as working directory. InstalledManifest and InstalledPath must be set, as
            // CanPlay checks.
            return new ProcessStartInfo(QaFormat.Resolve(State.InstalledPath, InstalledManifest.Exe))
            {
                WorkingDirectory = State.InstalledPath,
                UseShellExecute = false
            };
        }

        public Process Launch()
        {
            ProcessStartInfo info = CreateLaunchInfo();
            Log.Write("Starting " + InstalledManifest.Build);
            // The started process is returned to the caller. Nothing here waits for it.
            return Process.Start(info);
        }

        public void Dispose() { Api.Dispose(); }
    }
}
