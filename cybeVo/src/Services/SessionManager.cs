using System.Collections.Concurrent;
using cybeVo.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace cybeVo.Services;

/// <summary>
/// Holds one session per pair of executable and info. Each session owns a process client that is
/// stopped when idle and disposed on removal.
/// </summary>
public sealed class SessionManager
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<SessionManager> _logger;

    /// <summary>
    /// Keys look like "calroria6.exe|abc", so one info can have one session for each executable.
    /// </summary>
    private readonly ConcurrentDictionary<string, CalroriaSession> _sessions = new();

    public SessionManager(IServiceProvider serviceProvider, ILogger<SessionManager> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    /// <summary>
    /// Gets an existing session by info or creates a new one.
    /// </summary>
    public CalroriaSession GetOrCreateSession(string info, string executableFileName = "calroria.exe", CalroriaSessionTransport transport = CalroriaSessionTransport.Rest)
    {
        if (string.IsNullOrWhiteSpace(info))
        {
            throw new ArgumentException("Info cannot be null or empty.", nameof(info));
        }

        var sessionKey = BuildSessionKey(info, executableFileName);
        // ConcurrentDictionary may run this factory more than once under contention, but only one
        // result is stored and returned to every caller.
        var session = _sessions.GetOrAdd(sessionKey, key =>
        {
            _logger.LogInformation(
                "Creating new session for info={Info}, executable={ExecutableFileName}, transport={Transport}", info, executableFileName, transport);

            var process = ActivatorUtilities.CreateInstance<CalroriaProcessClient>(_serviceProvider, executableFileName);
            var sessionLogger = _serviceProvider.GetRequiredService<ILogger<CalroriaSession>>();

            return new CalroriaSession(info, process, sessionLogger, transport);
        });

        // A session keeps the transport it was created with. Asking for the same key with another
        // transport throws instead of switching it.
        if (session.Transport != transport)
        {
            throw new InvalidOperationException($"Session info '{info}' is already registered for transport '{session.Transport}'.");
        }

        return session;
    }

    /// <summary>
    /// Tries "calroria.exe" first, then "calroria6.exe". If both exist, the first one is returned.
    /// </summary>
    public bool TryGetSession(string info, out CalroriaSession session)
    {
        if (string.IsNullOrWhiteSpace(info))
        {
            session = null!;
            return false;
        }

        return _sessions.TryGetValue(BuildSessionKey(info, "calroria.exe"), out session!)
               || _sessions.TryGetValue(BuildSessionKey(info, "calroria6.exe"), out session!);
    }

    /// <summary>
    /// Returns a snapshot array, so later adds or removes don't show in it.
    /// </summary>
    public IReadOnlyCollection<KeyValuePair<string, CalroriaSession>> GetAllSessions()
    {
        return _sessions.ToArray();
    }

    /// <summary>
    /// Removes and disposes the sessions for both known executables. Returns true if at least one
    /// was removed.
    /// </summary>
    public bool TryRemove(string info)
    {
        var removed = false;

        foreach (var executableFileName in new[] { "calroria.exe", "calroria6.exe" })
        {
            var sessionKey = BuildSessionKey(info, executableFileName);
            if (_sessions.TryRemove(sessionKey, out var session))
            {
                session.Dispose();
                _logger.LogInformation("Removed session for info={Info}, executable={ExecutableFileName}", info, executableFileName);
                removed = true;
            }
        }

        return removed;
    }

    /// <summary>
    /// An empty or whitespace name falls back to "calroria.exe". Only the executable is lowercased,
    /// so "Calroria.EXE" and "calroria.exe" share a key while info stays case-sensitive.
    /// </summary>
    private static string BuildSessionKey(string info, string executableFileName)
    {
        executableFileName = string.IsNullOrWhiteSpace(executableFileName) ? "calroria.exe" : executableFileName;
        return $"{executableFileName.ToLowerInvariant()}|{info}";
    }

    /// <summary>
    /// Stops only the process. The session stays registered, so the same info can be used again
    /// later.
    /// </summary>
    public Task KillInactiveProcessesAsync(TimeSpan processIdleTimeout, CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;

        foreach (var kvp in _sessions.ToArray())
        {
            cancellationToken.ThrowIfCancellationRequested();

            var sessionKey = kvp.Key;
            var session = kvp.Value;

            // WebSocket sessions count keep-alives as activity; REST sessions count their last
            // access.
            var lastActivity = session.Transport == CalroriaSessionTransport.WebSocket
                ? session.LastKeepAliveUtc
                : session.LastAccessUtc;

            var inactiveDuration = now - lastActivity;
            // An inactivity exactly equal to the timeout counts as idle.
            if (inactiveDuration < processIdleTimeout)
            {
                continue;
            }

            try
            {
                session.KillProcessOnly();
                _logger.LogWarning("Calroria process stopped after inactivity. SessionKey={SessionKey}, Transport={Transport}, TimeoutMinutes={TimeoutMinutes}",
                    sessionKey, session.Transport, processIdleTimeout.TotalMinutes);
            }
            catch (ObjectDisposedException)
            {
                // Session was disposed by another operation, which is expected in some cases. We can safely ignore this exception.
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error stopping inactive session process. SessionKey={SessionKey}", sessionKey);
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Uses LastAccessUtc for every transport, unlike KillInactiveProcessesAsync.
    /// </summary>
    public Task CleanupIdleSessionsAsync(TimeSpan idleTimeout, CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;

        // Iterates a snapshot, so removing entries inside the loop is allowed.
        foreach (var kvp in _sessions.ToArray())
        {
            cancellationToken.ThrowIfCancellationRequested();

            var sessionKey = kvp.Key;
            var session = kvp.Value;

            var idleDuration = now - session.LastAccessUtc;
            if (idleDuration < idleTimeout)
            {
                continue;
            }

            // If another caller removed or replaced the entry first, skip it so only the remover
            // disposes it and a newer session for the same key stays.
            if (!_sessions.TryRemove(kvp))
            {
                continue;
            }

            try
            {
                session.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error disposing idle session for SessionKey={SessionKey}", sessionKey);
            }
        }

        return Task.CompletedTask;
    }
}
