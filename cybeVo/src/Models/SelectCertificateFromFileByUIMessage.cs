/*
 * Carries a JSON request with info, issuer, keyUsages, p12 and password but no subjectDN; issuer
 * binds to IssuerDn, and issuer and keyUsages declare an empty-string default.
 */
using System.Text.Json.Serialization;
using System.ComponentModel;

namespace cybeVo.Models;

public class SelectCertificateFromFileByUIMessage
{
    [JsonPropertyName("info")]
    public string Info { get; set; }

    [DefaultValue("")]
    [JsonPropertyName("issuer")]
    public string IssuerDn { get; set; }

    [DefaultValue("")]
    [JsonPropertyName("keyUsages")]
    public string KeyUsages { get; set; }

    [JsonPropertyName("p12")]
    public string P12 { get; set; }

    [JsonPropertyName("password")]
    public string Password { get; set; }
}
