/*
 * Carries a JSON request with info, a cardReader name and finger image data; imageHeight,
 * imageResolution, imageWidth and index all arrive as strings rather than numbers, so callers must
 * parse them before use.
 */
using System.Text.Json.Serialization;

namespace cybeVo.Models;

public class NIDAuthenticateByFingerMessage
{
    [JsonPropertyName("info")]
    public string Info { get; set; }

    [JsonPropertyName("cardReader")]
    public string CardReader { get; set; }

    [JsonPropertyName("imageData")]
    public string ImageData { get; set; }

    [JsonPropertyName("imageHeight")]
    public string ImageHeight { get; set; }

    [JsonPropertyName("imageResolution")]
    public string ImageResolution { get; set; }

    [JsonPropertyName("imageWidth")]
    public string ImageWidth { get; set; }

    [JsonPropertyName("index")]
    public string Index { get; set; }
}
