/*
 * Carries a JSON request with info and an index, typed as a string.
 */
using System.Text.Json.Serialization;

namespace cybeVo.Models;

public class ReadCustomFieldMessage
{
    [JsonPropertyName("info")]
    public string Info { get; set; }

    [JsonPropertyName("index")]
    public string Index { get; set; }
}
