/*
 * Routes raw JSON payloads to per-info sessions and answers two commands itself. SendRawAsync
 * pulls the "info" and "command" properties out of the payload and, for REST with capture enabled,
 * attaches the request to the ambient traffic context. It then delegates to SendCoreAsync, and for
 * WebSocket calls it adds a store entry with the response or the exception text plus the elapsed
 * time. SendCoreAsync answers GetVersion and CalroriaIsAlive locally. Any other command needs a
 * non-blank info, which keys the session that is fetched or created, configured for SetConfig, and
 * then sent the payload.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Logging;

#pragma warning disable CA1416

namespace cybeVo.Services;

public sealed class CalroriaService
{
    private readonly SessionManager _sessionManager;

    private readonly ILogger<CalroriaService> _logger;
    private readonly DeveloperTrafficStore _trafficStore;

    public CalroriaService(
        SessionManager sessionManager,
        ILogger<CalroriaService> logger,
        DeveloperTrafficStore trafficStore)
    {
        _sessionManager = sessionManager;
        _logger = logger;
        _trafficStore = trafficStore;
    }

    /// <summary>
    /// Forwards with the executable "calroria.exe" and the REST transport.
    /// </summary>
    public Task<string> SendRawAsync(
        string rawPayload,
        CancellationToken cancellationToken = default) =>
        SendRawAsync(rawPayload, "calroria.exe", CalroriaSessionTransport.Rest, cancellationToken);

    /// <summary>
    /// Lets the caller choose the executable while keeping the REST transport.
    /// </summary>
    public async Task<string> SendRawAsync(
        string rawPayload,
        string executableFileName = "calroria.exe",
        CancellationToken cancellationToken = default)
    {
        return await SendRawAsync(
            rawPayload,
            executableFileName,
            CalroriaSessionTransport.Rest,
            cancellationToken);
    }

    public async Task<string> SendRawAsync(
        string rawPayload,
        string executableFileName,
        CalroriaSessionTransport transport,
        CancellationToken cancellationToken = default)
    {
        var info = ExtractInfo(rawPayload);
        var command = ExtractCommand(rawPayload);
        // Started before capture and the core call, so the recorded time covers the whole round
        // trip, including the locally answered commands.
        var stopwatch = Stopwatch.StartNew();

        // For REST, only the request is attached to the ambient context here. No store entry is
        // added for REST in this method, unlike WebSocket below.
        if (transport == CalroriaSessionTransport.Rest && _trafficStore.IsCaptureEnabled)
        {
            var traffic = DeveloperTrafficContext.Current;
            if (traffic != null)
                traffic.Request = new RestTrafficRequest(rawPayload, command);
        }

        try
        {
            var response = await SendCoreAsync(
                rawPayload,
                executableFileName,
                transport,
                info,
                command,
                cancellationToken);

            if (transport == CalroriaSessionTransport.WebSocket)
            {
                _trafficStore.Add(
                    transport,
                    command,
                    rawPayload,
                    response,
                    null,
                    stopwatch.ElapsedMilliseconds);
            }

            return response;
        }
        catch (Exception ex)
        {
            // Failures are recorded with a null response and the full exception text, then
            // rethrown unchanged so callers still see the original exception.
            if (transport == CalroriaSessionTransport.WebSocket)
            {
                _trafficStore.Add(
                    transport,
                    command,
                    rawPayload,
                    null,
                    ex.ToString(),
                    stopwatch.ElapsedMilliseconds);
            }

            throw;
        }
    }

    private async Task<string> SendCoreAsync(
        string rawPayload,
        string executableFileName,
        CalroriaSessionTransport transport,
        string? info,
        string? command,
        CancellationToken cancellationToken)
    {
        if (string.Equals(command, "GetVersion", StringComparison.OrdinalIgnoreCase))
        {
            var localServerVersion =
                System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(4) ??
                System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(4) ??
                "0.0.0.0";

            _logger.LogDebug("Returning eldavo version. Version={Version}", localServerVersion);

            return JsonSerializer.Serialize(new
            {
                Result = localServerVersion,
                command = "GetVersion",
                tab = -1
            });
        }

        // A keepalive never creates a session. It only refreshes an existing one and returns the
        // same fixed reply even when info is blank or unknown.
        if (string.Equals(command, "CalroriaIsAlive", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogDebug("Received keepalive command. Info={Info}", info);

            if (!string.IsNullOrWhiteSpace(info) &&
                _sessionManager.TryGetSession(info, out var keepAliveSession) &&
                keepAliveSession != null)
            {
                keepAliveSession.Touch();
            }

            return "{\"Result\": \"ok, you are alive\",\"command\": \"CalroriaIsAlive\",\"tab\": -1}";
        }

        // Every remaining command needs info, because it is the key used to find or create the
        // session.
        if (string.IsNullOrWhiteSpace(info))
            throw new InvalidOperationException("Info was not provided and could not be extracted from payload.");

        var session = _sessionManager.GetOrCreateSession(info, executableFileName, transport);
        // A SetConfig payload is handed to the session as its config message before the same
        // payload is sent on.
        if (string.Equals(command, "SetConfig", StringComparison.OrdinalIgnoreCase))
            session.SetConfigMessage(rawPayload);

        return await session.SendAsync(rawPayload, cancellationToken);
    }

    /// <summary>
    /// Returns the root object's "info" property. A string value comes back unquoted, and any other
    /// kind comes back as its JSON text (a number 42 gives "42"). A blank payload, invalid JSON, a
    /// non-object root or a missing property all give null.
    /// </summary>
    private static string? ExtractInfo(string rawPayload)
    {
        if (string.IsNullOrWhiteSpace(rawPayload))
            return null;

        try
        {
            using var doc = JsonDocument.Parse(rawPayload);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return null;

            if (doc.RootElement.TryGetProperty("info", out var infoElement))
            {
                return infoElement.ValueKind == JsonValueKind.String
                    ? infoElement.GetString()
                    : infoElement.ToString();
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Same rules as ExtractInfo, applied to the "command" property.
    /// </summary>
    private static string? ExtractCommand(string rawPayload)
    {
        if (string.IsNullOrWhiteSpace(rawPayload))
            return null;

        try
        {
            using var doc = JsonDocument.Parse(rawPayload);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return null;

            if (doc.RootElement.TryGetProperty("command", out var commandElement))
            {
                return commandElement.ValueKind == JsonValueKind.String
                    ? commandElement.GetString()
                    : commandElement.ToString();
            }

            return null;
        }
        catch
        {
            return null;
        }
    }
}
