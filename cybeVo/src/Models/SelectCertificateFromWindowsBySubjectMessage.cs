/*
 * Carries a JSON request with info, subjectDN, issuer and keyUsages; issuer binds to IssuerDn, and
 * issuer and keyUsages declare an empty-string default.
 */
using System.Text.Json.Serialization;
using System.ComponentModel;

namespace cybeVo.Models;

public class SelectCertificateFromWindowsBySubjectMessage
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
}
