/*
 * Carries a JSON request with info, keyLen, subjectDn and token; keyLen is typed as a string
 * rather than a number.
 */
using System.Text.Json.Serialization;

namespace cybeVo.Models;

public class GenerateKeyPairAndCertificateRequestMessage
{
    [JsonPropertyName("info")]
    public string Info { get; set; }

    [JsonPropertyName("keyLen")]
    public string KeyLen { get; set; }

    [JsonPropertyName("subjectDn")]
    public string SubjectDn { get; set; }

    [JsonPropertyName("token")]
    public string Token { get; set; }
}
