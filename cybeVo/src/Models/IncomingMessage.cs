/*
 * Minimal JSON shape holding just the info field.
 */
using System.Text.Json.Serialization;

namespace cybeVo.Models;

public class IncomingMessage
{
    [JsonPropertyName("info")]
    public string Info { get; set; }
}
