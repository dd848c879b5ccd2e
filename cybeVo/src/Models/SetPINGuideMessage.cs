/*
 * Maps the info and pinGuide JSON keys to two settable string properties.
 */
using System.Text.Json.Serialization;

namespace cybeVo.Models
{
  public class SetPINGuideMessage
  {
    [JsonPropertyName("info")] public string Info { get; set; }
    [JsonPropertyName("pinGuide")] public string PinGuide { get; set; }
  }
}
