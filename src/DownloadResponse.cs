/*
 * What one transfer attempt got back from the server, kept on retry and piece-check records.
 */
using System.Collections.Generic;

namespace ProjectTD.QaLauncher
{
    internal sealed class DownloadResponse
    {
        /// <summary>download, resumed or cached-part.</summary>
        public string Source;
        public long RequestedOffset;
        public int Status;
        public string ContentRange;
        public long? ContentLength;
        public bool Appended;
        public string Colo;
        public string Cache;

        public Dictionary<string, object> ToMap()
        {
            return new Dictionary<string, object>
            {
                { "source", Source }, { "requestedOffset", RequestedOffset }, { "status", Status },
                { "contentRange", ContentRange }, { "contentLength", ContentLength },
                { "appended", Appended }, { "colo", Colo }, { "cache", Cache }
            };
        }
    }
}
