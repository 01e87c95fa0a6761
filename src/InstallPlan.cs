/*
 * Carries the measured plan for an entry; headless relocation reads its manifest's total size.
 */
namespace ProjectTD.QaLauncher
{
    /// <summary>What applying an entry would do, measured before anything is applied.</summary>
    internal sealed class InstallPlan
    {
        public BuildEntry Entry;
        public Manifest Manifest;
        public string ManifestJson;
        public long DownloadBytes;
        public bool IsInstalled;
    }
}
