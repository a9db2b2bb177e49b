/*
 * Keeps a configured authentication mode and an in-memory override. Only the private field is
 * serialized, under the name Mode, as an enum string, and it is omitted when null. Mode reads the
 * override first, and setting Mode changes only the override, while SetConfiguredMode clears the
 * override and replaces the stored value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Launcher.data.persistent
{
    class AuthenticationSettings
    {
        [JsonInclude]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonPropertyName("Mode")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        private AuthenticationMode? mode;

        [JsonIgnore]
        private AuthenticationSettings? overrides;

        [JsonIgnore]
        public AuthenticationMode ConfiguredMode => mode ?? default;

        [JsonIgnore]
        public bool IsModeOverridden => overrides?.mode != null;

        [JsonIgnore]
        public AuthenticationMode Mode
        {
            get => overrides?.mode ?? ConfiguredMode;
            set
            {
                overrides ??= new AuthenticationSettings();
                overrides.mode = value;
            }
        }

        public void SetConfiguredMode(AuthenticationMode value)
        {
            overrides = null;
            mode = value;
        }
    }
}
