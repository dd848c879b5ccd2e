/*
 * Carries a JSON request with info, Thumbprint and hashAlg; the Thumbprint key is capitalized,
 * unlike the others.
 */
using System.Text.Json.Serialization;

namespace cybeVo.Models;

public class SelectCertificateByThumbprintMessage
{
    [JsonPropertyName("info")]
    public string Info { get; set; }

    [JsonPropertyName("Thumbprint")]
    public string Thumbprint { get; set; }

    [JsonPropertyName("hashAlg")]
    public string HashAlg { get; set; }
}
