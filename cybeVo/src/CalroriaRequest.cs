using System.Text.Json.Serialization;

namespace cybeVo;

/// <summary>
/// A command as the signing tool reads it; data is generic so that a request model can be sent as is.
/// </summary>
public sealed class CalroriaRequest<T1, T2, T3, T4>
{
    public CalroriaRequest(T1 command, T2 data, T3 tab, T4 info)
    {
        Command = command;
        Data = data;
        Tab = tab;
        Info = info;
    }

    [JsonPropertyName("command")]
    public T1 Command { get; }

    [JsonPropertyName("data")]
    public T2 Data { get; }

    [JsonPropertyName("tab")]
    public T3 Tab { get; }

    [JsonPropertyName("info")]
    public T4 Info { get; }
}
