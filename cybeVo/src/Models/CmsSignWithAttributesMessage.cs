/*
 * Carries a JSON request with info, data and two attribute strings; the attribute keys are
 * PascalCase, unlike the camel-case info and data keys.
 */
using System.Text.Json.Serialization;

namespace cybeVo.Models;

public class CmsSignWithAttributesMessage
{
    [JsonPropertyName("info")]
    public string Info { get; set; }

    [JsonPropertyName("data")]
    public string Data { get; set; }

    [JsonPropertyName("AuthenticatedAttributes")]
    public string AuthenticatedAttributes { get; set; }

    [JsonPropertyName("UnAuthenticatedAttributes")]
    public string UnAuthenticatedAttributes { get; set; }
}
