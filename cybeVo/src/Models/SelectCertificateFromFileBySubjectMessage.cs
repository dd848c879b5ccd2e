/*
 * Carries a JSON request with info, subjectDN, issuer, keyUsages, p12 and password; issuer binds
 * to IssuerDn, issuer and keyUsages declare an empty-string default, and the key is subjectDN with
 * uppercase DN.
 */
using System.Text.Json.Serialization;
using System.ComponentModel;

namespace cybeVo.Models;

public class SelectCertificateFromFileBySubjectMessage
{
    [JsonPropertyName("info")]
    public string Info { get; set; }

    [JsonPropertyName("subjectDN")]
    public string SubjectDN { get; set; }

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
