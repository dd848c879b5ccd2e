/*
 * Same JSON fields as GenerateKeyPairAndCertificateRequestMessage: info, keyLen, subjectDn and
 * token, all typed as strings.
 */
using System.Text.Json.Serialization;

namespace cybeVo.Models;

public class GenerateKeyPairAndCertificateRequestOnSelectedCertificateMessage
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
