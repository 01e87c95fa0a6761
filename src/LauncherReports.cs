/*
 * Builds a JSON-ready description of one install attempt and packs it, with the tail of the
 * launcher log, into a zip in the reports folder. It later PUTs the queued zips to a storage
 * container named by the installed build's QaDiagnostics.json. Describe and Machine only assemble
 * dictionaries, and Queue writes the archive and prunes the queue. SendQueued lets one caller at a
 * time into DrainQueued, which uploads oldest first and deletes each file once it is accepted.
 * Queue and DrainQueued share only the reports folder and the launcher-*.zip naming.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ProjectTD.QaLauncher
{
    // Small JSON descriptions of how a build reached this PC, queued for
    // upload through the build's own write-only folder. The installed
    // build's SAS is used: without a usable one the queue simply waits,
    // retrying on a later run, until a build that can reach the folder
    // is installed.
    sealed class LauncherReports
    {
        /// <summary>
        /// The queue keeps at most this many archives; older ones are deleted right after each new
        /// one is written.
        /// </summary>
        const int MaxQueued = 30;
        /// <summary>
        /// Only the last 512 KiB of launcher.log goes into each report; a longer log is cut from
        /// the front.
        /// </summary>
        const int MaxLogBytes = 512 * 1024;

        readonly string home;
        readonly Log log;
        /// <summary>
        /// A single permit, so at most one drain runs at a time for this instance.
        /// </summary>
        readonly SemaphoreSlim sendGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Queue creates this folder on demand, and DrainQueued returns quietly while it does not
        /// exist.
        /// </summary>
        string Folder { get { return Path.Combine(home, "reports"); } }

        public LauncherReports(string home, Log log)
        {
            this.home = home;
            this.log = log;
        }

        /// <summary>
        /// Flattens the install stats, the API's network counters and a machine summary into nested
        /// dictionaries that Queue serialises as report.json. launcherSha must have at least 12
        /// characters or Substring throws, and the attempt value later becomes part of the queued
        /// file name.
        /// </summary>
        public static Dictionary<string, object> Describe(
            InstallStats stats, string build, string attempt, string launcherSha,
            Api api, LauncherState state)
        {
            // The 1 ms floor keeps the division finite, and the average is still reported as 0
            // when no download time was recorded. Example: 52,428,800 bytes in 10 s gives 52428800
            // / 10 / 1048576 = 5.0 MB/s.
            double seconds = Math.Max(0.001, stats.DownloadSeconds);
            return new Dictionary<string, object>
            {
                { "format", 1 },
                { "launcher", launcherSha.Substring(0, 12) },
                { "build", build },
                { "attempt", attempt },
                { "kind", stats.Kind },
                { "result", stats.Result },
                { "error", stats.Error },
                { "startedAt", stats.StartedAt.ToString("o", CultureInfo.InvariantCulture) },
                { "seconds", Math.Round(stats.Seconds, 1) },
                { "phases", new Dictionary<string, object> {
                    { "downloadSeconds", Math.Round(stats.DownloadSeconds, 1) },
                    { "finishSeconds", Math.Round(stats.FinishSeconds, 1) },
                    { "verifySeconds", Math.Round(stats.VerifySeconds, 1) },
                    { "rounds", stats.Rounds }
                } },
                { "bytes", new Dictionary<string, object> {
                    { "build", stats.BuildBytes },
                    { "stored", stats.StoredBytes },
                    { "downloaded", stats.DownloadedBytes },
                    { "reused", stats.ReusedBytes }
                } },
                { "pieces", new Dictionary<string, object> {
                    { "toDownload", stats.Pieces }
                } },
                { "speed", new Dictionary<string, object> {
                    { "averageMBps", stats.DownloadSeconds > 0
                        ? Math.Round(stats.DownloadedBytes / seconds / (1024.0 * 1024.0), 2)
                        : 0.0 },
                    { "peakMBps", Math.Round(stats.PeakBytesPerSecond / (1024.0 * 1024.0), 2) },
                    { "intervalSeconds", InstallStats.TimelineSeconds },
                    { "timelineMBps", stats.Timeline.ToList() }
                } },
                { "connections", stats.Connections },
                { "retries", stats.RetryKinds.ToDictionary(p => p.Key, p => (object)p.Value) },
                { "transferRetries", new Dictionary<string, object> {
                    { "format", 1 },
                    { "failures", stats.TransferRetries.ToList() },
                    { "droppedDetails", stats.TransferRetryDetailsDropped },
                    { "stallSeconds", api.StallTimeout.TotalSeconds },
                    { "slowWindowSeconds", api.SlowWindow.TotalSeconds },
                    { "minimumBytesPerSecond", api.MinimumBytesPerSecond },
                    { "freshConnections", api.FreshConnections }
                } },
                { "updateCheckRetries", api.UpdateCheckRetries },
                { "pieceChecks", new Dictionary<string, object> {
                    { "format", 1 },
                    { "counts", stats.PieceCheckCounts.ToDictionary(p => p.Key, p => (object)p.Value) },
                    { "failures", stats.PieceCheckFailures.ToList() },
                    { "droppedDetails", stats.PieceCheckDetailsDropped }
                } },
                { "cdn", new Dictionary<string, object> {
                    { "colos", api.Colos.ToDictionary(p => p.Key, p => (object)p.Value) },
                    { "cacheHits", api.CacheHits },
                    { "cacheMisses", api.CacheMisses },
                    { "country", api.Country },
                    { "network", api.Network }
                } },
                { "pc", Machine(state) }
            };
        }

        /// <summary>
        /// Collects basic OS, CPU and memory facts, plus the game drive when a game root is set.
        /// Any failure while reading the drive leaves the "drive" entry out, so an odd or missing
        /// drive never stops a report.
        /// </summary>
        static Dictionary<string, object> Machine(LauncherState state)
        {
            Dictionary<string, object> machine = new Dictionary<string, object>
            {
                { "windows", Environment.OSVersion.Version.ToString() },
                { "is64Bit", Environment.Is64BitOperatingSystem },
                { "cores", Environment.ProcessorCount },
                { "ramGB", Math.Round(TotalMemory() / (1024.0 * 1024.0 * 1024.0), 1) }
            };
            try
            {
                if (state.GameRoot != null)
                {
                    // The drive comes from the root of the full game path, so a relative GameRoot
                    // is first resolved against the current directory.
                    DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(state.GameRoot)));
                    // defaultFolder is true when the game root equals Setup.DefaultHome ignoring
                    // case and trailing backslashes, so a path with a final backslash matches the
                    // same path without one.
                    machine["drive"] = new Dictionary<string, object> {
                        { "format", drive.DriveFormat },
                        { "type", drive.DriveType.ToString() },
                        { "freeGB", Math.Round(drive.AvailableFreeSpace / (1024.0 * 1024.0 * 1024.0), 1) },
                        { "totalGB", Math.Round(drive.TotalSize / (1024.0 * 1024.0 * 1024.0), 1) },
                        { "defaultFolder", String.Equals(
                            Path.GetFullPath(state.GameRoot).TrimEnd('\\'),
                            Setup.DefaultHome.TrimEnd('\\'),
                            StringComparison.OrdinalIgnoreCase) }
                    };
                }
            }
            catch (Exception) {}
            return machine;
        }

        /// <summary>
        /// Field order and widths follow the Win32 MEMORYSTATUSEX structure, so the sequential
        /// layout must stay as written for GlobalMemoryStatusEx to fill it correctly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct MemoryStatus
        {
            public uint Length;
            public uint MemoryLoad;
            public ulong TotalPhys;
            public ulong AvailPhys;
            public ulong TotalPageFile;
            public ulong AvailPageFile;
            public ulong TotalVirtual;
            public ulong AvailVirtual;
            public ulong AvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

        /// <summary>
        /// Returns physical RAM in bytes, or 0 when the call fails, which then shows as ramGB 0.
        /// Length has to hold the struct size before the call or the call fails. Example:
        /// 17,179,869,184 bytes rounds to 16.0 GB.
        /// </summary>
        static long TotalMemory()
        {
            MemoryStatus status = new MemoryStatus
            {
                Length = (uint)Marshal.SizeOf(typeof(MemoryStatus))
            };
            return GlobalMemoryStatusEx(ref status) ? (long)status.TotalPhys : 0;
        }

        /// <summary>
        /// Writes one report as launcher-&lt;UTC time&gt;-&lt;attempt&gt;.zip, using "none" when
        /// the attempt is null. The archive is built under a .tmp name and renamed to .zip only
        /// when complete, so DrainQueued, which lists only .zip files, never picks up a
        /// half-written one.
        /// </summary>
        public void Queue(Dictionary<string, object> report)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                // The timestamp format sorts by name in time order, which both the pruning below
                // and DrainQueued rely on. Two reports for the same attempt within one second
                // share a name, and the second move then throws an IOException that is logged.
                string stamp = String.Format(
                    "launcher-{0:yyyyMMddTHHmmssZ}-{1}", DateTime.UtcNow, report["attempt"] ?? "none");
                string temp = Path.Combine(Folder, stamp + ".tmp");
                using (ZipArchive z = new ZipArchive(File.Create(temp), ZipArchiveMode.Create))
                {
                    using (StreamWriter w = new StreamWriter(
                        z.CreateEntry("report.json").Open(), new UTF8Encoding(false)))
                        w.Write(QaFormat.Json().Serialize(report));
                    string logPath = Path.Combine(home, "launcher.log");
                    // The log is opened with FileShare.ReadWrite so Log can keep appending to it
                    // while it is copied.
                    if (File.Exists(logPath))
                        using (FileStream f = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (Stream s = z.CreateEntry("launcher.log").Open())
                        {
                            // Example: an 800,000-byte log starts copying at 800,000 − 524,288 =
                            // 275,712, while a smaller log is copied whole.
                            f.Position = Math.Max(0, f.Length - MaxLogBytes);
                            f.CopyTo(s);
                        }
                }
                File.Move(temp, Path.Combine(Folder, stamp + ".zip"));
                // Never hoard a thousand archives on someone's disk for a
                // line that is simply not reaching us right now.
                foreach (string stale in Directory.GetFiles(Folder, "launcher-*.zip")
                    .OrderByDescending(f => f).Skip(MaxQueued))
                    File.Delete(stale);
            }
            catch (Exception e)
            {
                // Only file-system and permission failures are logged and swallowed; any other
                // exception reaches the caller.
                if (!(e is IOException || e is UnauthorizedAccessException)) throw;
                log.Write("Report not queued: " + e.Message);
            }
        }

        /// <summary>
        /// Values read from the installed build's QaDiagnostics.json: the container base URL, the
        /// SAS query string and the drop folder name.
        /// </summary>
        sealed class Config
        {
            public string ContainerUrl;
            public string Sas;
            public string Drop;
        }

        // The installed build's write-only folder. Off-format or
        // unreadable configuration never breaks an update, and without
        // a configuration reports simply wait until a build can carry
        // them.
        static Config ReadConfig(LauncherState state, Manifest installed)
        {
            try
            {
                // Without an installed manifest or an install path there is no folder to send to,
                // so reports stay queued.
                if (installed == null || state.InstalledPath == null) return null;
                string path = Path.Combine(state.InstalledPath, "QaDiagnostics.json");
                if (!File.Exists(path)) return null;
                Dictionary<string, object> json =
                    QaFormat.Json().Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
                Config c = new Config
                {
                    ContainerUrl = QaFormat.Text(json, "containerUrl"),
                    Sas = QaFormat.Text(json, "sas"),
                    Drop = QaFormat.Text(json, "drop")
                };
                // A missing containerUrl makes new Uri throw, which the catch turns into null.
                // Plain http is accepted only for a loopback host; any other scheme, an empty SAS
                // or a drop name failing IsSafeSegment also gives null.
                Uri u = new Uri(c.ContainerUrl);
                if (!QaFormat.IsSafeSegment(c.Drop) || String.IsNullOrEmpty(c.Sas)
                    || (u.Scheme != "https"
                        && (u.Scheme != "http" || !u.IsLoopback))) return null;
                return c;
            }
            catch (Exception) { return null; }
        }

        // A stable, readable folder name for one PC's reports.
        public static string Segment(string value)
        {
            // Every character outside ASCII letters, digits, '.', '_' and '-' becomes '-', and
            // then separators are trimmed from both ends. Example: " QA PC#3 " trims to "QA PC#3"
            // and maps to "QA-PC-3".
            char[] chars = (value ?? String.Empty).Trim().ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (!(chars[i] >= 'a' && chars[i] <= 'z')
                    && !(chars[i] >= 'A' && chars[i] <= 'Z')
                    && !(chars[i] >= '0' && chars[i] <= '9')
                    && chars[i] != '.' && chars[i] != '_' && chars[i] != '-')
                    chars[i] = '-';
            string safe = new string(chars).Trim('-', '.', '_');
            // The result is capped at 60 characters. An empty result, such as from a null value or
            // a name made only of symbols, fails the pattern and becomes "device".
            if (safe.Length > 60) safe = safe.Substring(0, 60);
            return Regex.IsMatch(safe, @"^[A-Za-z0-9][A-Za-z0-9._-]{0,119}$") ? safe : "device";
        }

        // Sends are serialised, so two callers never upload the same
        // queue at once.
        public async Task SendQueued(
            LauncherState state, Manifest installed, HttpClient http, CancellationToken ct)
        {
            // The wait sits outside the try, so a cancellation while waiting throws without
            // releasing a permit that was never taken.
            await sendGate.WaitAsync(ct).ConfigureAwait(false);
            try { await DrainQueued(state, installed, http, ct).ConfigureAwait(false); }
            finally { sendGate.Release(); }
        }

        async Task DrainQueued(
            LauncherState state, Manifest installed, HttpClient http, CancellationToken ct)
        {
            if (!Directory.Exists(Folder)) return;
            // Names carry their UTC time, so sorting by name puts the oldest first.
            List<string> queued = Directory.GetFiles(Folder, "launcher-*.zip").OrderBy(f => f).ToList();
            if (queued.Count == 0) return;
            Config config = ReadConfig(state, installed);
            if (config == null) return;
            // The device folder is the machine name passed through Segment, so it stays the same
            // across runs on one PC.
            string device = Segment(Environment.MachineName);
            foreach (string file in queued)
            {
                ct.ThrowIfCancellationRequested();
                string name = Path.GetFileName(file);
                // TrimEnd and TrimStart keep a trailing slash on the URL, or a leading '?' on the
                // SAS, from doubling at the joins.
                string url = config.ContainerUrl.TrimEnd('/') + "/" + config.Drop + "/"
                    + device + "/logs/" + name + "?" + config.Sas.TrimStart('?');
                try
                {
                    byte[] data = File.ReadAllBytes(file);
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Put, url))
                    using (CancellationTokenSource timeout
                        = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        request.Content = new ByteArrayContent(data);
                        // Azure Blob Storage requires the x-ms-blob-type header on a Put Blob
                        // request, and BlockBlob stores the zip as a single block blob.
                        request.Headers.Add("x-ms-blob-type", "BlockBlob");
                        request.Content.Headers.ContentType
                            = new MediaTypeHeaderValue("application/zip");
                        // Each upload gets its own 60-second limit linked to the caller's token,
                        // so one stalled PUT cannot hold the gate forever.
                        timeout.CancelAfter(TimeSpan.FromSeconds(60));
                        using (HttpResponseMessage response
                            = await http.SendAsync(request, timeout.Token).ConfigureAwait(false))
                        {
                            int status = (int)response.StatusCode;
                            // Both 201 and 409 count as delivered, so the local file is deleted.
                            // Any other status is logged and ends this drain, leaving this file
                            // queued.
                            if (status == 201 || status == 409) { File.Delete(file); continue; }
                            log.Write(String.Format(
                                "Report {0} not sent (HTTP {1}); trying again next time.", name, status));
                            return;
                        }
                    }
                }
                catch (Exception e)
                {
                    // A cancellation from the caller propagates. A cancellation caused by the
                    // 60-second timeout, or any other error, is logged and stops the drain with
                    // this file still queued.
                    if (e is OperationCanceledException && ct.IsCancellationRequested) throw;
                    log.Write("Report " + name + " not sent (" + e.Message + "); trying again next time.");
                    return;
                }
            }
        }
    }
}
