/*
 * Carries a JSON request with an info field and a base64Str text field.
 */
using System.Text.Json.Serialization;

namespace cybeVo.Models;

public class Base64ToUnicodeMessage
{
    [JsonPropertyName("info")]
    public string Info { get; set; }

    [JsonPropertyName("base64Str")]
    public string Base64Str { get; set; }
}
