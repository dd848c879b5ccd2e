/*
 * Carries a JSON request with info, issuer and keyUsages; issuer binds to IssuerDn, and both
 * declare an empty-string default.
 */
using System.Text.Json.Serialization;
using System.ComponentModel;

namespace cybeVo.Models;

public class SelectCertificateFromTokenByUIMessage
{
    [JsonPropertyName("info")]
    public string Info { get; set; }

    [DefaultValue("")]
    [JsonPropertyName("issuer")]
    public string IssuerDn { get; set; }

    [DefaultValue("")]
    [JsonPropertyName("keyUsages")]
    public string KeyUsages { get; set; }
}
