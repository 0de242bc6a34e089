using System;

namespace TorneRex.Sim
{
    // ---- News feed: release notes (types mirror server src/news.ts) ----
    [Serializable] public class NewsItem
    {
        public string id;          // "v0.0.21"
        public string title;       // "What's New in v0.0.21"
        public string body;        // plain text with \n between dash entries
        /// <summary>
        /// Kept as a string because JsonUtility has no date type. Parse it as UTC before sorting or
        /// showing local time.
        /// </summary>
        public string createdAt;   // ISO timestamp (UTC)
    }
    [Serializable] public class NewsResp { public NewsItem[] items; }
}
