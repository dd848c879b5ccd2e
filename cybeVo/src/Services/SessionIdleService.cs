/*
 * Reads the three timespans once when the host starts the service. On each tick it stops idle tool
 * processes before removing idle sessions, and it keeps doing so until the host stops.
 */
namespace cybeVo.Services;

/// <summary>
/// Every IdleCheckInterval stops the tool processes of idle sessions and removes sessions idle for
/// longer than SessionIdleTimeout.
/// </summary>
public sealed class SessionIdleService : BackgroundService
{
    private readonly SessionManager _sessionManager;
    private readonly IConfiguration _configuration;

    public SessionIdleService(SessionManager sessionManager, IConfiguration configuration)
    {
        _sessionManager = sessionManager;
        _configuration = configuration;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var processIdleTimeout = _configuration.GetValue<TimeSpan>("Calroria:ProcessIdleTimeout");
        var sessionIdleTimeout = _configuration.GetValue<TimeSpan>("Calroria:SessionIdleTimeout");
        using var timer = new PeriodicTimer(_configuration.GetValue<TimeSpan>("Calroria:IdleCheckInterval"));

        // Cancelling stoppingToken makes WaitForNextTickAsync throw OperationCanceledException,
        // which ends the loop; ticks missed while a round runs are merged into one.
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            await _sessionManager.KillInactiveProcessesAsync(processIdleTimeout, stoppingToken);
            await _sessionManager.CleanupIdleSessionsAsync(sessionIdleTimeout, stoppingToken);
        }
    }
}
