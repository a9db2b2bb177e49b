/*
 * Deserializes polymorphic LauncherTile JSON by peeking at a leading "type" property and then
 * reading the whole object as the matching concrete tile class; serialization is not supported.
 */
using Launcher.data.transfer;
using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Launcher.data.converters
{
    internal class LauncherTileConverter : JsonConverter<LauncherTile>
    {
        /// <summary>
        /// "type" must be the first property and must hold a string; any other layout throws
        /// JsonException. The value "web" selects LauncherWebTile, "richclient" selects
        /// LauncherRichclientTile, and any other value throws.
        /// </summary>
        public override LauncherTile? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {

            // Operate on a copy, so the original reader still starts at the object when deserializing the concrete tile type
            Utf8JsonReader readerClone = reader;

            if (readerClone.TokenType != JsonTokenType.StartObject)
            {
                throw new JsonException();
            }

            readerClone.Read();
            if (readerClone.TokenType != JsonTokenType.PropertyName)
            {
                throw new JsonException();
            }

            string? propertyName = readerClone.GetString();
            if (propertyName != "type")
            {
                throw new JsonException();
            }

            readerClone.Read();
            if (readerClone.TokenType != JsonTokenType.String)
            {
                throw new JsonException();
            }

            string? tileType = readerClone.GetString();
            switch (tileType)
            {
                case "web":
                    // JsonConverter<LauncherTile> by default handles only the exact LauncherTile
                    // type, so this nested call deserializes the subclass normally and does not
                    // re-enter Read.
                    return JsonSerializer.Deserialize<LauncherWebTile>(ref reader, options);
                case "richclient":
                    return JsonSerializer.Deserialize<LauncherRichclientTile>(ref reader, options);
                default:
                    throw new JsonException();
            }
        }

        /// <summary>
        /// Writing tiles is unsupported and always throws.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, LauncherTile value, JsonSerializerOptions options)
        {
            throw new NotSupportedException();
        }
    }
}
