/*
 * Carries a JSON request with info and a scannername field, bound to Scannername.
 */
using System.Text.Json.Serialization;

namespace cybeVo.Models;

public class CaptureFingerPrintMessage
{
    [JsonPropertyName("info")]
    public string Info { get; set; }

    [JsonPropertyName("scannername")]
    public string Scannername { get; set; }
}
