/*
 * Holds the launcher's remembered settings as public fields. Load reads them from launcher.json in
 * a home folder, and Save writes them back to the same path. Reading problems do not throw: a
 * missing file gives defaults, and a malformed file yields a fresh default state that keeps the
 * path, so the next Save overwrites it. Save relies on the path set by Load, so instances are
 * expected to come from Load. InstalledPath joins GameRoot and InstalledFolder, and
 * LauncherReports uses both to find the installed build and its drive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ProjectTD.QaLauncher
{
    // Everything the shell remembers between runs, kept in a small JSON
    // file in the launcher's home folder.
    sealed class LauncherState
    {
        public string Access;
        public string GameRoot;
        public string InstalledBuild;
        public string InstalledFolder;
        public bool Verified;
        /// <summary>
        /// Keys compare ignoring case, and Load keeps only entries stored as exactly two numbers.
        /// </summary>
        public Dictionary<string, long[]> Stamps
            = new Dictionary<string, long[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds folder names without duplicates, ignoring case; Own adds to it, and Load drops
        /// entries that fail IsSafeSegment.
        /// </summary>
        public List<string> OwnedFolders = new List<string>();
        // A folder whose managed install has not finished.
        public string InstallAttempt;
        public string InstallAttemptBuild;
        // Everything about how the installed copy is described, kept
        // from its last confirmed verdict, so the panel can show it
        // without asking the network now.
        public BuildEntry InstalledEntry;
        // A build line deliberately held at its own update.
        public string PinnedBuild;
        // "Demo", "Full", or "Both" (older installs may hold an edition
        // name this file no longer offers; those are treated as "Demo").
        public string SelectedEdition = "Demo";
        private string path;

        /// <summary>
        /// Stays null until both a game root and a folder are known.
        /// </summary>
        public string InstalledPath
        {
            get
            {
                if (GameRoot == null || InstalledFolder == null) return null;
                return Path.Combine(GameRoot, InstalledFolder);
            }
        }

        public static LauncherState Load(string home)
        {
            string path = Path.Combine(home, "launcher.json");
            // The path is set first, so even a default state returned after a failure can still be
            // saved.
            LauncherState state = new LauncherState { path = path };
            if (!File.Exists(path)) return state;
            // Any exception other than the entry's InvalidDataException discards everything read
            // so far and returns defaults.
            try
            {
                // The serializer hands back JSON objects as Dictionary<string, object> and arrays
                // as ArrayList, which is what the type tests below look for; a value of any other
                // shape is ignored.
                Dictionary<string, object> map = QaFormat.Json()
                    .Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
                state.Access = QaFormat.Text(map, "access");
                state.GameRoot = QaFormat.Text(map, "gameRoot");
                state.InstalledBuild = QaFormat.Text(map, "installedBuild");
                state.InstalledFolder = QaFormat.Text(map, "installedFolder");
                // Only a stored JSON true counts; a missing key or a non-boolean value reads as
                // false.
                state.Verified = map.ContainsKey("verified") && map["verified"] is bool verified && verified;
                state.InstallAttempt = QaFormat.Text(map, "installAttempt");
                state.InstallAttemptBuild = QaFormat.Text(map, "installAttemptBuild");
                object owned;
                if (map.TryGetValue("ownedFolders", out owned)
                    && owned is ArrayList folders)
                    state.OwnedFolders = folders.OfType<string>().Where(QaFormat.IsSafeSegment)
                        .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                object raw;
                if (map.TryGetValue("stamps", out raw)
                    && raw is Dictionary<string, object> stamps)
                    foreach (KeyValuePair<string, object> pair in stamps)
                        if (pair.Value is ArrayList stamp && stamp.Count == 2)
                            state.Stamps[pair.Key] = new long[] { QaFormat.Long(stamp[0]), QaFormat.Long(stamp[1]) };
                // An unsafe folder name is discarded, which makes InstalledPath null.
                if (state.InstalledFolder != null
                    && !QaFormat.IsSafeSegment(state.InstalledFolder)) state.InstalledFolder = null;
                state.PinnedBuild = QaFormat.Text(map, "pinnedBuild");
                string edition = QaFormat.Text(map, "selectedEdition");
                // An unknown or missing edition falls back to Demo.
                state.SelectedEdition = QaEdition.IsKnown(edition) ? edition : "Demo";
                object installedEntry;
                if (map.TryGetValue("installedEntry", out installedEntry)
                    && installedEntry is Dictionary<string, object> entry)
                {
                    // Other exceptions from FromMap fall through to the outer catch and reset the
                    // whole state.
                    try { state.InstalledEntry = BuildEntry.FromMap(entry); }
                    catch (InvalidDataException) { /* an old or foreign entry: simply relearned on the next check */ }
                }
            }
            catch (Exception) { state = new LauncherState { path = path }; }
            return state;
        }

        /// <summary>
        /// Serialises every field, nulls included. The text goes to a .tmp file first and then
        /// replaces or becomes launcher.json, so a failed write leaves the previous file whole.
        /// Exceptions are not caught here.
        /// </summary>
        public void Save()
        {
            Dictionary<string, object> map = new Dictionary<string, object>
            {
                { "access", Access },
                { "gameRoot", GameRoot },
                { "installedBuild", InstalledBuild },
                { "installedFolder", InstalledFolder },
                { "verified", Verified },
                { "stamps", Stamps.ToDictionary(p => p.Key, p => (object)p.Value) },
                { "ownedFolders", OwnedFolders },
                { "installAttempt", InstallAttempt },
                { "installAttemptBuild", InstallAttemptBuild },
                { "installedEntry", InstalledEntry == null ? null : InstalledEntry.ToMap() },
                { "pinnedBuild", PinnedBuild },
                { "selectedEdition", SelectedEdition }
            };
            string temp = path + ".tmp";
            File.WriteAllText(temp, QaFormat.Json().Serialize(map), new UTF8Encoding(false));
            // File.Replace needs an existing target, hence the Move on the first save.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }

        /// <summary>
        /// Adds a folder only when no entry that is equal ignoring case already exists.
        /// </summary>
        public void Own(string folder)
        {
            if (!OwnedFolders.Contains(folder, StringComparer.OrdinalIgnoreCase))
                OwnedFolders.Add(folder);
        }
    }
}
