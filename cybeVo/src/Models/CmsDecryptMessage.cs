/*
 * Carries a JSON request holding info and a cipher string.
 */
using System.Text.Json.Serialization;

namespace cybeVo.Models;

public class CmsDecryptMessage
{
    [JsonPropertyName("info")]
    public string Info { get; set; }

    [JsonPropertyName("cipher")]
    public string Cipher { get; set; }
}
