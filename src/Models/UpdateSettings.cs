using System.Text.Json.Serialization;

namespace DradaNo.Models
{
    public class UpdateSettings
    {
        public bool CheckAtStartup { get; set; } = true;

        /// <summary>Where update.json is served; empty turns update checks off.</summary>
        public string ManifestUrl { get; set; } = string.Empty;
    }

    /// <summary>update.json: lower-case keys, read by both the generated and the reflection serializer.</summary>
    public class UpdateManifest
    {
        [JsonPropertyName("version")] public string Version { get; set; } = string.Empty;
        [JsonPropertyName("url")] public string Url { get; set; } = string.Empty;
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = string.Empty;
    }

    public class CertificatePin
    {
        public string ServerIdentifier { get; set; } = string.Empty;
        public string Hash { get; set; } = string.Empty;
        public string Algorithm { get; set; } = string.Empty;
    }
}
