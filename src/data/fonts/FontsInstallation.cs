/*
 * Holds one fonts installation record: the location of its blob, its content hash, the blob's
 * modification time, the times of the last successful install and the latest attempt, and per-font
 * install details. Equality and hashing use only ContentHash, so two records with different paths
 * or timestamps are equal whenever their hashes match. ToString serializes the whole object to
 * JSON.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Launcher.data.fonts
{
    internal class FontsInstallation
    {
        public string? FontsBlobContainerPath { get; set; }

        public string? FontsBlobName { get; set; }

        public string ContentHash { get; set; }

        public DateTime? FontsBlobLastModified { get; set; }

        public DateTime? FontsSuccessfullyInstalledTime { get; set; }

        public DateTime? LatestAttemptedInstallTime {get; set; }

        public List<FontInstallInfo> InstallFontsInfo { get; set; }

        /// <summary>
        /// The constructor leaves InstallFontsInfo and both install timestamps unset, so they stay
        /// null until assigned.
        /// </summary>
        public FontsInstallation(string? fontsBlobContainerPath, string? fontsBlobName, string contentHash, DateTime? fontsBlobLastModified)
        {
            FontsBlobContainerPath = fontsBlobContainerPath;
            FontsBlobName = fontsBlobName;
            ContentHash = contentHash;
            FontsBlobLastModified = fontsBlobLastModified;
        }

        public override bool Equals(object? obj)
        {
            return obj is FontsInstallation o &&
                   this.ContentHash == o.ContentHash;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(ContentHash);
        }

        public override string? ToString()
        {
            return JsonSerializer.Serialize(this);
        }
    }
}
