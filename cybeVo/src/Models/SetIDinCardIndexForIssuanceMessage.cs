/*
 * Maps info and index to strings; a numeric JSON index fails deserialization by default.
 */
using System.Text.Json.Serialization;

namespace cybeVo.Models
{
  public class SetIDinCardIndexForIssuanceMessage
  {
    [JsonPropertyName("info")] public string Info { get; set; }
    [JsonPropertyName("index")] public string Index { get; set; }
  }
}
