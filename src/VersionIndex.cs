/*
 * The builds that the signed version index lists, newest first, and the launcher it names. Each
 * entry binds a build to the size and hash of its manifest, so a manifest fetched later can be
 * checked against the signature.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ProjectTD.QaLauncher
{
    internal sealed class BuildEntry
    {
        public string Build;
        public string Version;
        public string Edition;
        public long ManifestSize;
        public string ManifestSha256;

        /// <summary>Reads one entry; a missing or ill-formed field throws InvalidDataException.</summary>
        public static BuildEntry FromMap(Dictionary<string, object> map)
        {
            var entry = new BuildEntry
            {
                Build = QaFormat.Text(map, "build"),
                Version = QaFormat.Text(map, "version"),
                Edition = QaFormat.Text(map, "edition"),
                ManifestSha256 = QaFormat.Text(map, "manifestSha256")
            };
            object size;
            if (!QaFormat.IsSafeSegment(entry.Build) || string.IsNullOrWhiteSpace(entry.Version)
                || !QaEdition.IsKnown(entry.Edition) || entry.ManifestSha256 == null
                || !Regex.IsMatch(entry.ManifestSha256, "^[0-9a-f]{64}$")
                || !map.TryGetValue("manifestSize", out size))
                throw new InvalidDataException("A build entry of the version index is incomplete.");
            entry.ManifestSize = QaFormat.Long(size);
            if (entry.ManifestSize <= 0 || entry.ManifestSize > int.MaxValue)
                throw new InvalidDataException("Build " + entry.Build + " names an impossible file list size.");
            return entry;
        }

        public Dictionary<string, object> ToMap()
        {
            return new Dictionary<string, object>
            {
                { "build", Build }, { "version", Version }, { "edition", Edition },
                { "manifestSize", ManifestSize }, { "manifestSha256", ManifestSha256 }
            };
        }
    }

    internal sealed class VersionIndex
    {
        public const int Format = 1;
        public readonly List<BuildEntry> Builds;
        public readonly string LauncherSha256;
        public readonly long LauncherSize;

        public VersionIndex(List<BuildEntry> builds, string launcherSha256, long launcherSize)
        {
            Builds = builds;
            LauncherSha256 = launcherSha256;
            LauncherSize = launcherSize;
        }

        /// <summary>
        /// Reads the signed payload. A format other than this launcher's is refused, naming the
        /// launcher the index lists so that Session can update itself.
        /// </summary>
        public static VersionIndex FromMap(Dictionary<string, object> map)
        {
            var launcher = map.TryGetValue("launcher", out object l) ? l as Dictionary<string, object> : null;
            string sha = QaFormat.Text(launcher, "sha256");
            long size = launcher != null && launcher.TryGetValue("size", out object s) ? QaFormat.Long(s) : 0;
            if (sha != null && (!Regex.IsMatch(sha, "^[0-9a-f]{64}$") || size <= 0))
                throw new InvalidDataException("The version index names an ill-formed launcher.");
            long format = map.TryGetValue("format", out object f) ? QaFormat.Long(f) : 0;
            if (format != Format)
                throw new UnsupportedFormatException("The version index has format " + format
                    + "; this launcher reads format " + Format + ".", sha, size);
            if (sha == null) throw new InvalidDataException("The version index names no launcher.");
            var builds = map.TryGetValue("builds", out object b) ? b as ArrayList : null;
            if (builds == null) throw new InvalidDataException("The version index lists no builds.");
            return new VersionIndex(builds.Cast<object>().Select(e => BuildEntry.FromMap(
                e as Dictionary<string, object> ?? throw new InvalidDataException("A build entry is not an object."))).ToList(),
                sha, size);
        }

        public BuildEntry Find(string build)
        {
            return Builds.FirstOrDefault(e => e.Build == build);
        }

        public IEnumerable<BuildEntry> BuildsForEdition(string edition)
        {
            return Builds.Where(e => e.Edition == edition);
        }

        /// <summary>The newest listed build of the edition, or null.</summary>
        public BuildEntry CurrentForEdition(string edition)
        {
            return BuildsForEdition(edition).FirstOrDefault();
        }
    }
}
