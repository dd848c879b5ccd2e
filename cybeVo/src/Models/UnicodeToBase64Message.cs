/*
 * Maps the info and unicodeStr JSON keys to strings; no conversion happens here.
 */
using System.Text.Json.Serialization;

namespace cybeVo.Models
{
  public class UnicodeToBase64Message
  {
    [JsonPropertyName("info")] public string Info { get; set; }
    [JsonPropertyName("unicodeStr")] public string UnicodeStr { get; set; }
  }
}
