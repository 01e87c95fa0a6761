/*
 * The file list of one build: each file is cut into pieces, and each piece is fetched from
 * v1/pieces/<key>. A piece with a "raw" size is stored deflated and unpacked by the launcher; its
 * hash is the SHA-256 of the unpacked bytes, which is what lands in the file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ProjectTD.QaLauncher
{
    internal sealed class ChunkRef
    {
        public string Key;
        public string Hash;
        /// <summary>Bytes as stored on the server.</summary>
        public long Size;
        /// <summary>Bytes once unpacked; equal to Size for a piece stored as it is.</summary>
        public long RawSize;
        public bool Compressed;
        /// <summary>Where the unpacked bytes start in their file.</summary>
        public long Offset;
    }

    internal sealed class ManifestFile
    {
        public string Path;
        public long Size;
        public List<ChunkRef> Chunks;
    }

    internal sealed class Manifest
    {
        public const int Format = 1;
        public string Build;
        public string Version;
        public string Exe;
        public List<ManifestFile> Files;

        public long TotalSize => Files.Sum(f => f.Size);
        public long StoredSize => Files.Sum(f => f.Chunks.Sum(c => c.Size));

        public static Manifest Parse(string json)
        {
            Dictionary<string, object> map;
            try { map = QaFormat.Json().Deserialize<Dictionary<string, object>>(json); }
            catch (ArgumentException e) { throw new InvalidDataException("The build's file list cannot be read.", e); }
            if (map == null) throw new InvalidDataException("The build's file list is empty.");
            long format = map.TryGetValue("format", out object f) ? QaFormat.Long(f) : 0;
            if (format != Format)
                throw new UnsupportedFormatException("The build's file list has format " + format + ".");
            var manifest = new Manifest
            {
                Build = QaFormat.Text(map, "build"),
                Version = QaFormat.Text(map, "version"),
                Exe = QaFormat.Text(map, "exe"),
                Files = new List<ManifestFile>()
            };
            if (!QaFormat.IsSafeSegment(manifest.Build) || string.IsNullOrWhiteSpace(manifest.Version))
                throw new InvalidDataException("The build's file list names no build.");
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (object item in List(map, "files"))
            {
                var entry = Map(item);
                var file = new ManifestFile { Path = QaFormat.Text(entry, "path"), Size = Number(entry, "size"), Chunks = new List<ChunkRef>() };
                QaFormat.Resolve("root", file.Path);
                if (!seen.Add(file.Path)) throw new InvalidDataException("The file list names " + file.Path + " twice.");
                long offset = 0;
                foreach (object c in List(entry, "chunks"))
                {
                    var piece = Map(c);
                    var chunk = new ChunkRef
                    {
                        Key = QaFormat.Text(piece, "key"), Hash = QaFormat.Text(piece, "hash"),
                        Size = Number(piece, "size"), Compressed = piece.ContainsKey("raw"), Offset = offset
                    };
                    chunk.RawSize = chunk.Compressed ? Number(piece, "raw") : chunk.Size;
                    if (!QaFormat.IsSafeSegment(chunk.Key) || chunk.Hash == null || !Regex.IsMatch(chunk.Hash, "^[0-9a-f]{64}$")
                        || chunk.Size <= 0 || chunk.RawSize <= 0)
                        throw new InvalidDataException("A piece of " + file.Path + " is ill-formed.");
                    offset += chunk.RawSize;
                    file.Chunks.Add(chunk);
                }
                if (offset != file.Size || file.Size < 0)
                    throw new InvalidDataException("The pieces of " + file.Path + " do not add up to its size.");
                manifest.Files.Add(file);
            }
            if (manifest.Exe == null || !seen.Contains(manifest.Exe))
                throw new InvalidDataException("The build's file list names no game executable.");
            return manifest;
        }

        static ArrayList List(Dictionary<string, object> map, string key)
        {
            return map.TryGetValue(key, out object v) && v is ArrayList list ? list
                : throw new InvalidDataException("The build's file list has no " + key + ".");
        }

        static Dictionary<string, object> Map(object value)
        {
            return value as Dictionary<string, object> ?? throw new InvalidDataException("The build's file list is ill-formed.");
        }

        static long Number(Dictionary<string, object> map, string key)
        {
            return map.TryGetValue(key, out object v) ? QaFormat.Long(v)
                : throw new InvalidDataException("The build's file list lacks " + key + ".");
        }
    }
}
