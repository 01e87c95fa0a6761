/*
 * Small helpers shared by the readers and writers of the launcher's JSON files: the serializer,
 * typed reads from its dictionaries, folder-name checks, hex SHA-256 and manifest path resolution.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ProjectTD.QaLauncher
{
    internal static class QaFormat
    {
        public static JavaScriptSerializer Json()
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        /// <summary>The string under key, or null when it is missing or not a string.</summary>
        public static string Text(Dictionary<string, object> map, string key)
        {
            object value;
            return map != null && map.TryGetValue(key, out value) ? value as string : null;
        }

        /// <summary>A JSON number as a long; anything else is refused.</summary>
        public static long Long(object value)
        {
            if (value is int || value is long || value is decimal || value is double)
                return Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture);
            throw new InvalidDataException("A number was expected.");
        }

        /// <summary>
        /// One plain folder or file name: ASCII letters, digits, '.', '_' and '-', starting with a
        /// letter or digit, at most 120 characters and not ending in a dot.
        /// </summary>
        public static bool IsSafeSegment(string s)
        {
            return s != null && !s.EndsWith(".", StringComparison.Ordinal)
                && Regex.IsMatch(s, @"^[A-Za-z0-9][A-Za-z0-9._-]{0,119}$");
        }

        public static string Hex(byte[] bytes)
        {
            var s = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) s.Append(b.ToString("x2"));
            return s.ToString();
        }

        public static string Sha256Of(byte[] bytes)
        {
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(bytes));
        }

        public static string Sha256OfFile(string path)
        {
            using (var sha = SHA256.Create())
            using (var file = File.OpenRead(path)) return Hex(sha.ComputeHash(file));
        }

        /// <summary>
        /// Places a manifest's relative path, with '/' between its parts, under root. A rooted
        /// path, an empty part or a part that climbs out of root is refused.
        /// </summary>
        public static string Resolve(string root, string relative)
        {
            if (string.IsNullOrEmpty(relative) || relative.StartsWith("/") || relative.StartsWith("\\")
                || relative.IndexOf(':') >= 0)
                throw new InvalidDataException("The path '" + relative + "' is not a relative path.");
            foreach (string part in relative.Split('/', '\\'))
                if (part.Length == 0 || part == "." || part == "..")
                    throw new InvalidDataException("The path '" + relative + "' leaves its folder.");
            return Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
        }
    }

    /// <summary>The editions a QA build can be: the demo, the full game, or both in one.</summary>
    internal static class QaEdition
    {
        public static bool IsKnown(string edition)
        {
            return edition == "Demo" || edition == "Full" || edition == "Both";
        }

        public static string Label(string edition)
        {
            switch (edition)
            {
                case "Full": return "full game";
                case "Both": return "demo and full game";
                default: return "demo";
            }
        }
    }
}
