using System.Text.Json.Serialization;

namespace cybeVo;

/// <summary>
/// A command as the signing tool reads it; data is generic so that a request model can be sent as is.
/// </summary>
public sealed class CalroriaRequest<TCommand, TData, TTab, TInfo>
{
    public CalroriaRequest(TCommand command, TData data, TTab tab, TInfo info)
    {
        Command = command;
        Data = data;
        Tab = tab;
        Info = info;
    }

    [JsonPropertyName("command")]
    public TCommand Command { get; }

    [JsonPropertyName("data")]
    public TData Data { get; }

    [JsonPropertyName("tab")]
    public TTab Tab { get; }

    [JsonPropertyName("info")]
    public TInfo Info { get; }
}
