/*
 * Where the launcher lives and what it leaves on the PC: its home folder, its copy of itself there,
 * the uninstall entry of the current user, the removal of everything it owns, and the choice of a
 * game folder whose paths fit the Windows path limit.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace ProjectTD.QaLauncher
{
    internal static class Setup
    {
        const string DisplayName = "Probably Doomed! TD (QA)";
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ProjectTD.QaLauncher";
        const string ExeName = "QaLauncher.exe";
        /// <summary>What the launcher runs with beside its exe (under Mono its dllmap and the kernel32 stand-in).</summary>
        static readonly string[] CompanionFiles = { ExeName + ".config", "libkernel32.so" };
        /// <summary>MAX_PATH less the terminating null.</summary>
        const int MaxPath = 259;

        public static string DefaultHome => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProjectTD", "QaLauncher");

        public static string OwnPath => Path.GetFullPath(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// Copies the running launcher into home, unless it already runs from there, and registers
        /// it for uninstall. Returns the installed executable.
        /// </summary>
        public static string Install(string home)
        {
            Directory.CreateDirectory(home);
            string installed = Path.Combine(Path.GetFullPath(home), ExeName);
            if (!string.Equals(OwnPath, installed, StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(OwnPath, installed, true);
                foreach (string name in CompanionFiles)
                {
                    string own = Path.Combine(Path.GetDirectoryName(OwnPath), name);
                    if (File.Exists(own)) File.Copy(own, Path.Combine(Path.GetDirectoryName(installed), name), true);
                }
            }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", DisplayName);
                key.SetValue("Publisher", "ProjectTD");
                key.SetValue("DisplayIcon", installed);
                key.SetValue("InstallLocation", home);
                key.SetValue("UninstallString", "\"" + installed + "\" --uninstall");
                key.SetValue("QuietUninstallString", "\"" + installed + "\" --uninstall --yes");
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
            return installed;
        }

        /// <summary>Shows the installed build's version and size in the list of programs.</summary>
        public static void UpdateRegistration(string version, long totalSize)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayVersion", version);
                key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, totalSize / 1024), RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Removes the owned game folders, the game root when left empty, and the launcher's data in
        /// home. The registration and the launcher itself go only when asked. Saved games live
        /// outside these folders and stay.
        /// </summary>
        public static void Uninstall(string home, LauncherState state, bool unregister, bool removeSelf)
        {
            if (state.GameRoot != null)
            {
                foreach (string folder in state.OwnedFolders.ToList())
                {
                    string path = Path.Combine(state.GameRoot, folder);
                    if (Directory.Exists(path))
                    {
                        foreach (string file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                            File.SetAttributes(file, FileAttributes.Normal);
                        Directory.Delete(path, true);
                    }
                    state.OwnedFolders.Remove(folder);
                }
                if (Directory.Exists(state.GameRoot) && !Directory.EnumerateFileSystemEntries(state.GameRoot).Any())
                    Directory.Delete(state.GameRoot);
            }
            foreach (string name in new[] { "launcher.json", "launcher.json.tmp", "launcher.log", "launcher.log.1",
                                            "installed-manifest.json", "installed-manifest.json.tmp", "launcher.old.exe" }
                                    .Concat(removeSelf ? CompanionFiles : new string[0]))
            {
                string path = Path.Combine(home, name);
                if (File.Exists(path)) File.Delete(path);
            }
            string reports = Path.Combine(home, "reports");
            if (Directory.Exists(reports)) Directory.Delete(reports, true);
            if (unregister) Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            if (removeSelf)
            {
                string installed = Path.Combine(home, ExeName);
                // Where a running exe cannot be deleted (Windows), a shell started after this
                // process ends removes it and the empty home.
                try
                {
                    if (File.Exists(installed)) File.Delete(installed);
                    if (!Directory.EnumerateFileSystemEntries(home).Any()) Directory.Delete(home);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe",
                        "/c timeout /t 2 /nobreak >nul & del /f /q \"" + installed + "\" & rmdir \"" + home + "\"")
                    { UseShellExecute = false, CreateNoWindow = true });
                }
            }
        }

        /// <summary>
        /// The games folder in home when the build's paths fit there, otherwise a short folder at
        /// the root of the same drive.
        /// </summary>
        public static string ChooseGameRoot(string home, Manifest manifest)
        {
            string root = Path.Combine(home, "Games");
            if (PathFits(root, manifest)) return root;
            return Path.Combine(Path.GetPathRoot(Path.GetFullPath(home)), "ProjectTD-QA");
        }

        /// <summary>
        /// True when every file of the build, below its build folder under root, stays within the
        /// Windows path limit.
        /// </summary>
        public static bool PathFits(string root, Manifest manifest)
        {
            int longest = manifest.Files.Select(f => f.Path.Length).DefaultIfEmpty(0).Max();
            return Path.GetFullPath(root).TrimEnd('\\', '/').Length + 1 + manifest.Build.Length + 1 + longest <= MaxPath;
        }

        /// <summary>
        /// The chosen folder as a game root when it can be created and written to, its paths fit
        /// and its drive has need bytes free; otherwise null, with the reason in why.
        /// </summary>
        public static string RootForChosenFolder(string chosen, Manifest manifest, long need, out string why)
        {
            why = null;
            string root;
            try { root = Path.GetFullPath(chosen); }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException)
            {
                why = chosen + " is not a usable folder: " + e.Message;
                return null;
            }
            if (!PathFits(root, manifest))
            {
                why = root + " is too deep: the build's file paths would be too long there. Choose a shorter folder.";
                return null;
            }
            try
            {
                Directory.CreateDirectory(root);
                string probe = Path.Combine(root, ".write-test-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, "");
                File.Delete(probe);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                why = "Cannot write to " + root + ": " + e.Message;
                return null;
            }
            long free = new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace;
            if (free < need)
            {
                why = string.Format("{0} has only {1} GB free; the build needs {2} GB.", root, Installer.Gb(free), Installer.Gb(need));
                return null;
            }
            return root;
        }
    }
}
