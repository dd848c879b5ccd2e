/*
 * Same JSON shape as ImportIssuedCertificateMessage: info plus a certificate string.
 */
using System.Text.Json.Serialization;

namespace cybeVo.Models;

public class ImportIssuedCertificateOnSelectedCertificateMessage
{
    [JsonPropertyName("info")]
    public string Info { get; set; }

    [JsonPropertyName("certificate")]
    public string Certificate { get; set; }
}
