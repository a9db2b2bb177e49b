/*
 * Records a remembered server by URL, display label and last access time. Equality and hashing use
 * only the URL and label, so Contains, Find and Distinct treat entries that differ only in access
 * time as one server.
 */
using System;
using System.Reflection.Metadata.Ecma335;

namespace Launcher.data.persistent
{
    internal class KnownCosimaServer
    {
        public string Url { get; set; }
        public string Label { get; set; }
        public DateTime LastAccess { get; set; }

        public KnownCosimaServer(string url, string label, DateTime lastAccess)
        {
            this.Url = url;
            this.Label = label;
            this.LastAccess = lastAccess;
        }

        public override bool Equals(object? obj)
        {
            return obj is KnownCosimaServer server &&
                   Url == server.Url &&
                   Label == server.Label;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Url, Label);
        }

        public override string? ToString()
        {
            // Writes the access time as year-month-day, a literal T, then hour:minute:second, with
            // no fraction or time zone.
            return Url + ":" + Label + " (" + LastAccess.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss") + ")";
        }
    }
}
