using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DradaNo.Models
{
    [JsonSourceGenerationOptions(WriteIndented = true)]
    [JsonSerializable(typeof(AppConfig))]
    [JsonSerializable(typeof(CertificatePinStore))]
    [JsonSerializable(typeof(List<FtpProfile>))]
    [JsonSerializable(typeof(UpdateManifest))]
    public partial class AppJsonContext : JsonSerializerContext
    {
    }
}
