/*
 * Carries a JSON request with info and a cardReader string.
 */
using System.Text.Json.Serialization;

namespace cybeVo.Models;

public class NIDAuthenticateByFingerUIMessage
{
    [JsonPropertyName("info")]
    public string Info { get; set; }

    [JsonPropertyName("cardReader")]
    public string CardReader { get; set; }
}
