/*
 * Carries a single string mapped to the JSON key "config" by System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace cybeVo.Models
{
  public class SetDedicateConfigMessage
  {
    [JsonPropertyName("config")] public string Config { get; set; }
  }
}
