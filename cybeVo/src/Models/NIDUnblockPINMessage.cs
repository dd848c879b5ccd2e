/*
 * Carries a JSON request with info, a cardReader and a pinType, all strings.
 */
using System.Text.Json.Serialization;

namespace cybeVo.Models;

public class NIDUnblockPINMessage
{
    [JsonPropertyName("info")]
    public string Info { get; set; }

    [JsonPropertyName("cardReader")]
    public string CardReader { get; set; }

    [JsonPropertyName("pinType")]
    public string PinType { get; set; }
}
