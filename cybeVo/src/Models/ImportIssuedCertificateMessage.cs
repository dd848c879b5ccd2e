/*
 * Carries a JSON request with info and a certificate string.
 */
using System.Text.Json.Serialization;

namespace cybeVo.Models;

public class ImportIssuedCertificateMessage
{
    [JsonPropertyName("info")]
    public string Info { get; set; }

    [JsonPropertyName("certificate")]
    public string Certificate { get; set; }
}
