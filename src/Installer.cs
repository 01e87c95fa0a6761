/*
 * Brings one build onto the disk. Each build lives in its own folder under State.GameRoot, named
 * after the build. Install first checks what is already in place: pieces of the target folder that
 * hash right stay, pieces that the installed build holds are copied from it, and the rest are
 * fetched in parallel from v1/pieces/<key> into part files that resume. Every fetched piece is
 * unpacked when stored deflated and checked by size and SHA-256 before it is written. Only after
 * every file is whole does the state name the new build, and the previous build's folder goes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace ProjectTD.QaLauncher
{
    internal sealed class Installer
    {
        /// <summary>Transfer attempts per piece in one round before the install gives up.</summary>
        const int MaxTries = 5;
        /// <summary>Rounds of fetching for pieces that failed their check.</summary>
        const int MaxRounds = 3;
        const string PartsFolder = ".download";

        readonly LauncherState state;
        readonly Api api;
        readonly string home;
        readonly Log log;
        readonly Action<InstallProgress> progress;

        /// <summary>
        /// -1 is off; otherwise the download fails as a transient error once more than this many
        /// bytes came in, leaving its part files to resume.
        /// </summary>
        public long FailAfterBytes = -1;
        public int Connections = 4;
        public readonly InstallStats Stats = new InstallStats();

        // Shared by the download workers.
        long done, total, received;
        readonly List<long> slots = new List<long>();
        readonly Stopwatch downloadClock = new Stopwatch();
        readonly Stopwatch shown = Stopwatch.StartNew();
        bool playable;

        /// <summary>One piece to fetch and the places in the build where it belongs.</summary>
        sealed class Piece
        {
            public ChunkRef Chunk;
            public readonly List<KeyValuePair<string, ChunkRef>> Targets = new List<KeyValuePair<string, ChunkRef>>();
        }

        public Installer(LauncherState state, Api api, string home, Log log, Action<InstallProgress> progress)
        {
            this.state = state;
            this.api = api;
            this.home = home;
            this.log = log;
            this.progress = progress;
        }

        public static string InstalledManifestPath(string home) => Path.Combine(home, "installed-manifest.json");

        /// <summary>The saved manifest when it belongs to the installed build, else null.</summary>
        public static Manifest LoadInstalledManifest(string home, LauncherState state)
        {
            string path = InstalledManifestPath(home);
            if (state.InstalledBuild == null || !File.Exists(path)) return null;
            try
            {
                Manifest manifest = Manifest.Parse(File.ReadAllText(path));
                return manifest.Build == state.InstalledBuild ? manifest : null;
            }
            catch (Exception e) when (e is InvalidDataException || e is UnsupportedFormatException || e is IOException)
            {
                return null;
            }
        }

        static long[] Stamp(string path)
        {
            var info = new FileInfo(path);
            return new[] { info.Length, info.LastWriteTimeUtc.Ticks };
        }

        /// <summary>
        /// The manifest's files that are missing or whose size or time changed since the install
        /// checked them; every file when the manifest is not the installed build. Nothing is hashed.
        /// </summary>
        public static List<string> QuickCheck(Manifest manifest, LauncherState state)
        {
            bool installed = state.InstalledPath != null && state.InstalledBuild == manifest.Build;
            var changed = new List<string>();
            foreach (ManifestFile file in manifest.Files)
            {
                string path = installed ? QaFormat.Resolve(state.InstalledPath, file.Path) : null;
                if (path == null || !File.Exists(path) || !state.Stamps.TryGetValue(file.Path, out long[] stamp)
                    || !stamp.SequenceEqual(Stamp(path)))
                    changed.Add(file.Path);
            }
            return changed;
        }

        /// <summary>
        /// Stored bytes to fetch for manifest, counting each piece once and leaving out the pieces
        /// that intact files of the installed build already hold.
        /// </summary>
        public static long DownloadSize(Manifest manifest, Manifest installed, LauncherState state)
        {
            var onDisk = new HashSet<string>(StringComparer.Ordinal);
            if (installed != null)
            {
                var changed = new HashSet<string>(QuickCheck(installed, state), StringComparer.OrdinalIgnoreCase);
                foreach (ManifestFile file in installed.Files.Where(f => !changed.Contains(f.Path)))
                    foreach (ChunkRef chunk in file.Chunks) onDisk.Add(chunk.Hash);
            }
            return manifest.Files.SelectMany(f => f.Chunks).Where(c => !onDisk.Contains(c.Hash))
                .GroupBy(c => c.Key).Sum(g => g.First().Size);
        }

        public static string Gb(long bytes) => (bytes / (1024.0 * 1024.0 * 1024.0)).ToString("0.00");

        public async Task Install(Manifest manifest, string manifestJson, CancellationToken ct)
        {
            var clock = Stopwatch.StartNew();
            Stats.Kind = state.InstalledBuild == null ? "install" : state.InstalledBuild == manifest.Build ? "repair" : "update";
            Stats.BuildBytes = manifest.TotalSize;
            Stats.StoredBytes = manifest.StoredSize;
            Stats.Connections = Connections;
            // A repair mends the installed folder itself; an install or update gets a folder of
            // its own, so the installed build stays playable until the new one is whole.
            bool inPlace = Stats.Kind == "repair" && state.InstalledFolder != null;
            playable = !inPlace;
            string folder = inPlace ? state.InstalledFolder : manifest.Build;
            string target = Path.Combine(state.GameRoot, folder);
            string parts = Path.Combine(target, PartsFolder);
            try
            {
                CleanUp(folder);
                state.Own(folder);
                state.Save();
                if (inPlace) await WaitUntilGameClosed(target, ct).ConfigureAwait(false);
                CheckSpace(manifest, target);
                Directory.CreateDirectory(parts);

                Report("Checking the files on disk...", 0, 0);
                var verify = Stopwatch.StartNew();
                var pieces = Examine(manifest, target, ct);
                Stats.VerifySeconds = verify.Elapsed.TotalSeconds;
                Stats.Pieces = pieces.Count;

                downloadClock.Start();
                total = pieces.Sum(p => p.Chunk.Size);
                done = pieces.Sum(p => Math.Min(p.Chunk.Size, PartLength(parts, p.Chunk)));
                for (int round = 1; pieces.Count > 0; round++)
                {
                    if (round > MaxRounds)
                        throw new InvalidDataException(pieces.Count + " pieces of build " + manifest.Version
                            + " failed their check again and again.");
                    Stats.Rounds = round;
                    pieces = await FetchRound(pieces, target, parts, round, ct).ConfigureAwait(false);
                }
                downloadClock.Stop();
                Stats.DownloadSeconds = downloadClock.Elapsed.TotalSeconds;

                var finish = Stopwatch.StartNew();
                Report("Finishing the install...", total, total);
                Directory.Delete(parts, true);
                string saved = InstalledManifestPath(home);
                File.WriteAllText(saved + ".tmp", manifestJson);
                if (File.Exists(saved)) File.Delete(saved);
                File.Move(saved + ".tmp", saved);
                string previous = state.InstalledFolder;
                state.Stamps.Clear();
                foreach (ManifestFile file in manifest.Files)
                    state.Stamps[file.Path] = Stamp(QaFormat.Resolve(target, file.Path));
                state.InstalledBuild = manifest.Build;
                state.InstalledFolder = folder;
                state.Verified = true;
                state.Save();
                if (previous != null && !previous.Equals(folder, StringComparison.OrdinalIgnoreCase)) CleanUp(folder);
                Stats.FinishSeconds = finish.Elapsed.TotalSeconds;
                Stats.Result = "ok";
            }
            catch (OperationCanceledException) { Stats.Result = "cancelled"; throw; }
            catch (Exception e) { Stats.Result = "failed"; Stats.Error = e.Message; throw; }
            finally
            {
                Stats.Seconds = clock.Elapsed.TotalSeconds;
                Stats.DownloadedBytes = received;
                lock (slots)
                    for (int i = 0; i < slots.Count; i++)
                    {
                        // The last slot is still running, so its rate is taken over the time it had.
                        double seconds = i < slots.Count - 1 ? InstallStats.TimelineSeconds
                            : Math.Max(1, downloadClock.Elapsed.TotalSeconds - i * InstallStats.TimelineSeconds);
                        Stats.PeakBytesPerSecond = Math.Max(Stats.PeakBytesPerSecond, slots[i] / seconds);
                        Stats.Timeline.Add(Math.Round(slots[i] / seconds / (1024.0 * 1024.0), 2));
                    }
            }
        }

        void CheckSpace(Manifest manifest, string target)
        {
            long need = manifest.Files.Sum(f =>
            {
                string path = QaFormat.Resolve(target, f.Path);
                return Math.Max(0, f.Size - (File.Exists(path) ? new FileInfo(path).Length : 0));
            }) + Connections * manifest.Files.SelectMany(f => f.Chunks).Select(c => c.Size).DefaultIfEmpty(0).Max();
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(target)));
            if (need > drive.AvailableFreeSpace)
                throw new InsufficientSpaceException(string.Format(
                    "Build {0} needs {1} GB more on {2}, but only {3} GB are free. Free some space or move the game to another drive.",
                    manifest.Version, Gb(need), drive.Name, Gb(drive.AvailableFreeSpace)));
        }

        /// <summary>
        /// Sizes every file of the build, keeps the pieces already in place, copies those the
        /// installed build holds and returns the ones left to fetch, one per key.
        /// </summary>
        List<Piece> Examine(Manifest manifest, string target, CancellationToken ct)
        {
            var sources = new Dictionary<string, KeyValuePair<string, ChunkRef>>(StringComparer.Ordinal);
            Manifest installed = LoadInstalledManifest(home, state);
            if (installed != null && state.InstalledPath != null && installed.Build != manifest.Build)
                foreach (ManifestFile file in installed.Files)
                    foreach (ChunkRef chunk in file.Chunks)
                        sources[chunk.Hash] = new KeyValuePair<string, ChunkRef>(QaFormat.Resolve(state.InstalledPath, file.Path), chunk);

            var pieces = new Dictionary<string, Piece>(StringComparer.Ordinal);
            foreach (ManifestFile file in manifest.Files)
            {
                string path = QaFormat.Resolve(target, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                bool fresh = !File.Exists(path);
                using (var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read))
                {
                    if (stream.Length != file.Size) stream.SetLength(file.Size);
                    foreach (ChunkRef chunk in file.Chunks)
                    {
                        ct.ThrowIfCancellationRequested();
                        if (!fresh && Read(stream, chunk, out _)) continue;
                        if (sources.TryGetValue(chunk.Hash, out var source) && File.Exists(source.Key))
                            using (var old = File.OpenRead(source.Key))
                                if (Read(old, source.Value, out byte[] bytes))
                                {
                                    stream.Position = chunk.Offset;
                                    stream.Write(bytes, 0, bytes.Length);
                                    Stats.ReusedBytes += bytes.Length;
                                    continue;
                                }
                        if (!pieces.TryGetValue(chunk.Key, out Piece piece)) pieces[chunk.Key] = piece = new Piece { Chunk = chunk };
                        piece.Targets.Add(new KeyValuePair<string, ChunkRef>(path, chunk));
                    }
                }
            }
            return pieces.Values.ToList();
        }

        /// <summary>Reads a piece's bytes at its offset; true when they hash as the manifest says.</summary>
        static bool Read(FileStream stream, ChunkRef chunk, out byte[] bytes)
        {
            bytes = null;
            if (stream.Length < chunk.Offset + chunk.RawSize) return false;
            bytes = new byte[chunk.RawSize];
            stream.Position = chunk.Offset;
            int got = 0, n;
            while (got < bytes.Length && (n = stream.Read(bytes, got, bytes.Length - got)) > 0) got += n;
            return got == bytes.Length && QaFormat.Sha256Of(bytes) == chunk.Hash;
        }

        static long PartLength(string parts, ChunkRef chunk)
        {
            var info = new FileInfo(Path.Combine(parts, chunk.Key + ".part"));
            return info.Exists ? info.Length : 0;
        }

        /// <summary>
        /// Fetches the pieces on up to Connections workers. The first failure stops the others
        /// and is thrown; the pieces that failed their check come back for another round.
        /// </summary>
        async Task<List<Piece>> FetchRound(List<Piece> pieces, string target, string parts, int round, CancellationToken ct)
        {
            var queue = new ConcurrentQueue<Piece>(pieces);
            var failed = new ConcurrentBag<Piece>();
            Exception first = null;
            using (var stop = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                var workers = Enumerable.Range(0, Math.Max(1, Math.Min(Connections, pieces.Count))).Select(async _ =>
                {
                    try
                    {
                        while (queue.TryDequeue(out Piece piece))
                            if (!await Fetch(piece, parts, round, stop.Token).ConfigureAwait(false)) failed.Add(piece);
                    }
                    catch (Exception e)
                    {
                        Interlocked.CompareExchange(ref first, e, null);
                        stop.Cancel();
                    }
                }).ToList();
                await Task.WhenAll(workers).ConfigureAwait(false);
            }
            if (first != null) ExceptionDispatchInfo.Capture(first).Throw();
            return failed.ToList();
        }

        async Task<bool> Fetch(Piece piece, string parts, int round, CancellationToken ct)
        {
            ChunkRef chunk = piece.Chunk;
            string part = Path.Combine(parts, chunk.Key + ".part");
            DownloadResponse transfer;
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    transfer = await api.DownloadResumable("v1/pieces/" + chunk.Key, part, chunk.Size, Received, ct,
                        attempt > 0, (bytes) => Interlocked.Add(ref done, -bytes)).ConfigureAwait(false);
                    break;
                }
                catch (TransientException e) when (e.Cause != "test" && attempt < MaxTries - 1)
                {
                    double wait = Math.Min(30, e.RetryAfter?.TotalSeconds ?? attempt + 1);
                    Stats.RecordRetry(chunk.Key, e, wait);
                    Stats.Count(e.Cause);
                    Interlocked.Increment(ref Stats.Retries);
                    log.Write("Piece " + chunk.Key + ": " + e.Message + " Trying again in " + wait.ToString("0") + " s.");
                    await Task.Delay(TimeSpan.FromSeconds(wait), ct).ConfigureAwait(false);
                }
            }

            PieceCheckFailure failure = Check(chunk, File.ReadAllBytes(part), out byte[] raw);
            if (failure != null)
            {
                lock (Stats) Stats.RecordPieceCheck(chunk, failure, transfer.Source, transfer.RequestedOffset, round, transfer);
                log.Write("Piece " + chunk.Key + " failed its check: " + failure);
                File.Delete(part);
                Interlocked.Add(ref done, -chunk.Size);
                return false;
            }
            foreach (var place in piece.Targets)
                using (var stream = new FileStream(place.Key, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                {
                    stream.Position = place.Value.Offset;
                    await stream.WriteAsync(raw, 0, raw.Length, ct).ConfigureAwait(false);
                }
            File.Delete(part);
            return true;
        }

        /// <summary>Unpacks a stored piece when it is deflated and checks its size and hash.</summary>
        static PieceCheckFailure Check(ChunkRef chunk, byte[] stored, out byte[] raw)
        {
            raw = stored;
            if (chunk.Compressed)
            {
                try
                {
                    using (var unpack = new DeflateStream(new MemoryStream(stored), CompressionMode.Decompress))
                    using (var bytes = new MemoryStream())
                    {
                        // One byte past the expected size is enough to tell a piece that is too long.
                        var buffer = new byte[65536];
                        int n;
                        while (bytes.Length <= chunk.RawSize && (n = unpack.Read(buffer, 0, buffer.Length)) > 0)
                            bytes.Write(buffer, 0, n);
                        raw = bytes.ToArray();
                    }
                }
                catch (Exception e) when (e is InvalidDataException || e is IOException)
                {
                    return new PieceCheckFailure
                    {
                        Reason = "unpack-failed", Stage = "unpack", ExpectedRawBytes = chunk.RawSize,
                        ExceptionType = e.GetType().FullName, HResult = e.HResult
                    };
                }
                if (raw.Length != chunk.RawSize)
                    return new PieceCheckFailure
                    {
                        Reason = raw.Length > chunk.RawSize ? "raw-too-long" : "raw-too-short", Stage = "unpack",
                        ExpectedRawBytes = chunk.RawSize, ActualRawBytes = raw.Length
                    };
            }
            string sha = QaFormat.Sha256Of(raw);
            if (sha == chunk.Hash) return null;
            return new PieceCheckFailure
            {
                Reason = "hash-mismatch", Stage = "hash", ActualSha256 = sha,
                ExpectedRawBytes = chunk.RawSize, ActualRawBytes = raw.Length
            };
        }

        void Received(long bytes)
        {
            long now = Interlocked.Add(ref received, bytes);
            Interlocked.Add(ref done, bytes);
            lock (slots)
            {
                int slot = (int)(downloadClock.Elapsed.TotalSeconds / InstallStats.TimelineSeconds);
                while (slots.Count <= slot) slots.Add(0);
                slots[slot] += bytes;
            }
            if (FailAfterBytes >= 0 && now > FailAfterBytes)
                throw new TransientException("test", "The download was stopped after " + FailAfterBytes
                    + " bytes, as --fail-after-bytes asks.");
            if (shown.ElapsedMilliseconds >= 250) Report(null, Interlocked.Read(ref done), total);
        }

        void Report(string text, long now, long all)
        {
            shown.Restart();
            progress?.Invoke(new InstallProgress
            {
                Text = text ?? "Downloading: " + Gb(now) + " of " + Gb(all) + " GB",
                Done = now, Total = all, InstalledPlayable = playable
            });
        }

        /// <summary>
        /// Removes the owned folders that hold neither the installed build nor an unfinished
        /// install that is kept; a folder still in use stays for the next time.
        /// </summary>
        public void CleanUp() => CleanUp(null);

        void CleanUp(string keep)
        {
            if (state.GameRoot == null) return;
            foreach (string folder in state.OwnedFolders.ToList())
            {
                if (folder.Equals(state.InstalledFolder, StringComparison.OrdinalIgnoreCase)
                    || folder.Equals(keep, StringComparison.OrdinalIgnoreCase)) continue;
                string path = Path.Combine(state.GameRoot, folder);
                try
                {
                    if (Directory.Exists(path)) Directory.Delete(path, true);
                    state.OwnedFolders.Remove(folder);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    log.Write("Could not remove " + path + " yet: " + e.Message);
                }
            }
            state.Save();
        }

        /// <summary>Waits while any process has a file of the folder loaded, the game among them.</summary>
        public async Task WaitUntilGameClosed(string folder, CancellationToken ct)
        {
            string prefix = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            bool told = false;
            while (RunsFrom(prefix))
            {
                if (!told)
                {
                    log.Write("Waiting for the game in " + folder + " to close.");
                    progress?.Invoke(new InstallProgress { Text = "Close the game to continue...", InstalledPlayable = false });
                    told = true;
                }
                await Task.Delay(1000, ct).ConfigureAwait(false);
            }
        }

        static bool RunsFrom(string prefix)
        {
            foreach (Process process in Process.GetProcesses())
                using (process)
                    try
                    {
                        if (process.Id == Process.GetCurrentProcess().Id) continue;
                        foreach (ProcessModule module in process.Modules)
                            if (module.FileName != null && module.FileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                                return true;
                    }
                    catch (Exception e) when (e is Win32Exception || e is InvalidOperationException || e is NotSupportedException) { }
            return false;
        }
    }
}
