/*
 * Carries a JSON request whose only field is info.
 */
using System.Text.Json.Serialization;

namespace cybeVo.Models;

public class GetVersionMessage
{
    [JsonPropertyName("info")]
    public string Info { get; set; }
}
