/*
 * Maps the info and serialNumber JSON keys to two plain string properties.
 */
using System.Text.Json.Serialization;

namespace cybeVo.Models
{
  public class SetIDinCardMessage
  {
    [JsonPropertyName("info")] public string Info { get; set; }
    [JsonPropertyName("serialNumber")] public string SerialNumber { get; set; }

  }
}
