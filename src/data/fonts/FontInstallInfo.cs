/*
 * Holds the outcome of installing one font file, serialized to JSON with the temporary path left
 * out and the status written as its enum name. IsInstalled and WasAlreadyInstalled classify that
 * outcome from the status and the font family count.
 */
using System.Text.Json.Serialization;

namespace Launcher.data.fonts
{
    public class FontInstallInfo(string FontFileName)
    {
        /// <summary>
        /// Excluded from JSON, so only the file name, font metadata, registry entry and outcome are
        /// serialized.
        /// </summary>
        [JsonIgnore]
        public string TempFontFilePath { get; set; }
        public string FontFileName { get; set; } = FontFileName;
        public string FontName { get; set; }
        public string FontVersion { get; set; }
        public string RegistryKey { get; set; }
        public string RegistryValue { get; set; }
        public int? NumFontFamilies { get; set; }
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public FontInstallStatus? Status { get; set; }
        public string FontInstallExceptionMessage { get; set; }

        /// <summary>
        /// True for either already-installed status or a fresh per-user install, and also for a
        /// font with zero families whatever its status. A null family count never matches.
        /// </summary>
        public bool IsInstalled()
        {
            return 
                Status == FontInstallStatus.ALREADY_INSTALLED_FOR_USER ||
                Status == FontInstallStatus.ALREADY_INSTALLED_SYSTEMWIDE ||
                Status == FontInstallStatus.INSTALLED_FOR_USER ||
                NumFontFamilies == 0;
        }

        /// <summary>
        /// The same test as IsInstalled without INSTALLED_FOR_USER, so a font installed during this
        /// run gives false.
        /// </summary>
        public bool WasAlreadyInstalled()
        {
            return
                Status == FontInstallStatus.ALREADY_INSTALLED_FOR_USER ||
                Status == FontInstallStatus.ALREADY_INSTALLED_SYSTEMWIDE ||
                NumFontFamilies == 0;
        }

        public override string ToString()
        {
            return $"{FontName} ({FontFileName}); Version '{FontVersion}'";
        }

    }
}
