/*
 * Checks the version index against the publisher keys compiled into the launcher. The server
 * sends an envelope {"format": 1, "key": id, "index": base64 payload, "signature": base64}; the
 * signature is RSA PKCS#1 v1.5 over the payload bytes with SHA-256, and only a payload that
 * checks out is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ProjectTD.QaLauncher
{
    internal static class IndexSigning
    {
        /// <summary>Reads {"keys": {id: base64 public key blob}} into key bytes by id.</summary>
        public static Dictionary<string, byte[]> ParseKeys(string json)
        {
            var map = QaFormat.Json().Deserialize<Dictionary<string, object>>(json);
            var keys = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            foreach (var pair in (Dictionary<string, object>)map["keys"])
                keys[pair.Key] = Convert.FromBase64String((string)pair.Value);
            return keys;
        }

        public static VersionIndex Verify(string json, Dictionary<string, byte[]> keys)
        {
            Dictionary<string, object> envelope;
            byte[] payload, signature;
            try
            {
                envelope = QaFormat.Json().Deserialize<Dictionary<string, object>>(json);
                if (envelope == null) throw new InvalidDataException("The version index is empty.");
                long format = envelope.TryGetValue("format", out object f) ? QaFormat.Long(f) : 0;
                if (format != 1)
                    throw new UnsupportedFormatException("The version index is signed in format " + format + ".");
                payload = Convert.FromBase64String(QaFormat.Text(envelope, "index") ?? "");
                signature = Convert.FromBase64String(QaFormat.Text(envelope, "signature") ?? "");
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is InvalidCastException)
            {
                throw new InvalidDataException("The version index cannot be read: " + e.Message, e);
            }
            string id = QaFormat.Text(envelope, "key");
            if (id == null || !keys.TryGetValue(id, out byte[] key))
                throw new SignatureException("The version index is signed with a key this launcher does not trust.");
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportCspBlob(key);
                if (signature.Length == 0 || !rsa.VerifyData(payload, "SHA256", signature))
                    throw new SignatureException("The version index signature does not match.");
            }
            Dictionary<string, object> map;
            try { map = QaFormat.Json().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(payload)); }
            catch (ArgumentException e) { throw new InvalidDataException("The signed version index cannot be read.", e); }
            if (map == null) throw new InvalidDataException("The signed version index is empty.");
            return VersionIndex.FromMap(map);
        }
    }
}
