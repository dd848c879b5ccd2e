/*
 * Carries a JSON request with info, cardReader, newPIN, oldPIN and pinType, all as strings; the
 * PIN keys spell PIN in uppercase.
 */
using System.Text.Json.Serialization;

namespace cybeVo.Models;

public class NIDChangePINMessage
{
    [JsonPropertyName("info")]
    public string Info { get; set; }

    [JsonPropertyName("cardReader")]
    public string CardReader { get; set; }

    [JsonPropertyName("newPIN")]
    public string NewPIN { get; set; }

    [JsonPropertyName("oldPIN")]
    public string OldPIN { get; set; }

    [JsonPropertyName("pinType")]
    public string PinType { get; set; }
}
