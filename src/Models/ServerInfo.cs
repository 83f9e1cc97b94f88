/*
 * Holds one server entry read from JSON, with each property bound to its key by JsonPropertyName.
 */
using Avalonia.Media.Imaging;
using System.Text.Json.Serialization;

namespace PelnoTia.models
{
    public class ServerInfo
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("ip")]
        public string Ip { get; set; }

        [JsonPropertyName("port")]
        public int Port { get; set; }

        [JsonPropertyName("description")]
        public string Description { get; set; }

        [JsonPropertyName("version")]
        public string Version { get; set; }

        /// <summary>
        /// Starts empty, so it is non-null when the key is missing; the other strings stay null
        /// then.
        /// </summary>
        [JsonPropertyName("json_version")]
        public string JsonVersion { get; set; } = "";

        /// <summary>
        /// This key is capitalized, unlike most of the others.
        /// </summary>
        [JsonPropertyName("AssetIndex")]
        public string AssetIndex { get; set; }

        [JsonPropertyName("ModPack")]
        public string ModPack { get; set; }

        [JsonPropertyName("icon")]
        public string Icon { get; set; }
    }
}
