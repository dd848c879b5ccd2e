/*
 * Keeps captured request and reply exchanges in arrival order, each with its transport, command,
 * payload, reply, error and elapsed time, and hands them out as a snapshot array. The capture
 * switch is read once at construction and holds for the life of the instance.
 */
using System.Collections.Concurrent;

namespace cybeVo.Services;

public sealed record DeveloperTrafficEntry(
    DateTime TimestampUtc,
    CalroriaSessionTransport Transport,
    string? Command,
    string Payload,
    string? Response,
    string? Error,
    long ElapsedMilliseconds);

/// <summary>
/// Keeps the newest captured exchanges in memory and writes each to the log while developer traffic
/// capture is on; with capture off nothing is kept or written.
/// </summary>
public sealed class DeveloperTrafficStore
{
    private const int MaxEntries = 500;

    private readonly ConcurrentQueue<DeveloperTrafficEntry> _entries = new();
    private readonly ILogger<DeveloperTrafficStore> _logger;

    public DeveloperTrafficStore(IConfiguration configuration, ILogger<DeveloperTrafficStore> logger)
    {
        _logger = logger;
        IsCaptureEnabled = configuration.GetValue<bool>("Calroria:DeveloperTrafficCapture");
    }

    public bool IsCaptureEnabled { get; }

    public IReadOnlyList<DeveloperTrafficEntry> GetEntries() => _entries.ToArray();

    public void Add(
        CalroriaSessionTransport transport,
        string? command,
        string payload,
        string? response,
        string? error,
        long elapsedMilliseconds)
    {
        if (!IsCaptureEnabled)
            return;

        _entries.Enqueue(new DeveloperTrafficEntry(
            DateTime.UtcNow, transport, command, payload, response, error, elapsedMilliseconds));
        // Drops the oldest entries after each add until at most MaxEntries remain; for example,
        // the 501st add removes the first entry.
        while (_entries.Count > MaxEntries)
            _entries.TryDequeue(out _);

        // Full payloads and replies are written to the log at Information level.
        _logger.LogInformation(
            "Traffic {Transport} {Command} in {ElapsedMilliseconds} ms. Payload={Payload} Response={Response} Error={Error}",
            transport,
            command,
            elapsedMilliseconds,
            payload,
            response,
            error);
    }
}
