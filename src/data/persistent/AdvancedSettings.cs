/*
 * Holds advanced launcher options stored inside the launcher state: the cap on remembered server
 * entries and a flag that defaults to false.
 */
using Launcher.util;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Launcher.data.persistent
{
    class AdvancedSettings
    {
        public int MaxNumberCosimaServerEntries {get; set;} = LauncherConstants.DEFAULT_MAX_NUM_KNOWN_SERVERS;

        public bool ShowConnectionSettingsInRichClient { get; set; } 
    }
}
