/*
 * Base tile shape from the tiles response: a type, a label, and an optional icon and colors.
 * Subclasses add rich-client and web fields.
 */
using System;
using System.Text.Json.Serialization;
using JsonConverter = System.Text.Json.Serialization.JsonConverter;

namespace Launcher.data.transfer
{
    using System;
    using System.Text.Json.Serialization;
    
    class LauncherTile
    {

        public TileType Type { get; set; }

        public string Label { get; set; }

        public string? Icon { get; set; }

        public string? FontColor { get; set; }

        public string? BackgroundColor { get; set; }
    }
}
