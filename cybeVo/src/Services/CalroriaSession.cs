/*
 * Wraps one process client for a single info key and tracks when it was last used and last kept
 * alive. Touch refreshes both timestamps, while SendAsync refreshes only the access time before
 * forwarding the payload. KillProcessOnly stops the process through the client but leaves this
 * session usable. After Dispose, all public methods throw ObjectDisposedException.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace cybeVo.Services;

public sealed class CalroriaSession : IDisposable
{
    private readonly CalroriaProcessClient _processClient;
    private readonly ILogger<CalroriaSession> _logger;
    private bool _disposed;

    public string Info { get; }

    public CalroriaSessionTransport Transport { get; }
    /// <summary>
    /// Updated by both Touch and SendAsync, whereas LastKeepAliveUtc changes only at construction
    /// and in Touch.
    /// </summary>
    public DateTime LastAccessUtc { get; private set; }
    public DateTime LastKeepAliveUtc { get; private set; }

    public CalroriaSession(
        string info,
        CalroriaProcessClient processClient,
        ILogger<CalroriaSession> logger,
        CalroriaSessionTransport transport)
    {
        Info = info;
        Transport = transport;
        _processClient = processClient;
        _logger = logger;
        LastAccessUtc = DateTime.UtcNow;
        LastKeepAliveUtc = DateTime.UtcNow;
    }

    public void Touch()
    {
        ThrowIfDisposed();
        LastAccessUtc = DateTime.UtcNow;
        LastKeepAliveUtc = DateTime.UtcNow;
    }

    public void SetConfigMessage(string configMessage)
    {
        ThrowIfDisposed();
        _processClient.SetConfigMessage(configMessage);
    }

    public async Task<string> SendAsync(
        string rawPayload,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        // Set before the send is awaited, so the access time marks when a send started, not when
        // it finished.
        LastAccessUtc = DateTime.UtcNow;
        _logger.LogInformation("Sending raw payload through session. Info={Info}, Length={Length}",
            Info,
            rawPayload.Length);

        return await _processClient.SendAsync(rawPayload, cancellationToken);
    }

    /// <summary>
    /// Unlike Dispose, this leaves the session undisposed, so later calls still pass
    /// ThrowIfDisposed.
    /// </summary>
    public void KillProcessOnly()
    {
        ThrowIfDisposed();
        _logger.LogWarning(
            "Killing calroria.exe for session but keeping session/config in memory. Info={Info}",
            Info);
        _processClient.KillProcessOnly();
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(CalroriaSession));
    }

    public void Dispose()
    {
        // A repeated Dispose returns early, so the process client is disposed at most once.
        if (_disposed) return;
        _disposed = true;

        _processClient.Dispose();
    }
}
