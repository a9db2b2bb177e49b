/*
 * Extends a tile with the data needed to fetch a rich client: blob URL and provider, versions,
 * file name and permitted Xmax versions.
 */
using System.Text.Json.Serialization;

namespace Launcher.data.transfer
{
    using System.IO;
    using System.Text.Json.Serialization;
    
    class LauncherRichclientTile : LauncherTile
    {
        public string? BlobSasUrl { get; set; }
        public string? BlobProvider { get; set; }
        public string? ProjectVersion { get; set; }
        public string? DerivativeVersion { get; set; }
        public string RichclientName { get; set; }
        public string[]? AllowedXmaxVersions { get; set; }

        /// <summary>
        /// Computed rather than serialized. For example, "client.zip" gives "client".
        /// </summary>
        [JsonIgnore]
        public string RichclientNameWithoutExtension { get => Path.GetFileNameWithoutExtension(RichclientName); }
    }
}
