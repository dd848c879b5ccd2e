/*
 * Serialises every send through one semaphore. Each payload is written as a single UTF-8 line on
 * the tool's standard input, and the next standard output line is taken as its reply.
 * SetConfigMessage only stores the message; SendAsync replays it whenever it starts a process,
 * unless the payload is that same message. KillProcessOnly drops the process but keeps the client
 * and its stored message, while Dispose also makes later sends throw.
 */
using System.Diagnostics;
using System.Text;

namespace cybeVo.Services;

/// <summary>
/// Runs one signing tool process and exchanges one JSON line for one JSON line with it. The process is
/// started on the first send and again after it was stopped or has exited; a kept configuration is
/// sent to each new process before anything else.
/// </summary>
public sealed class CalroriaProcessClient : IDisposable
{
    private readonly string _executableFileName;
    private readonly ILogger<CalroriaProcessClient> _logger;
    /// <summary>
    /// Held across start, replay and exchange, so two callers never interleave lines on the same
    /// pipes or take each other's replies.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Taken with Interlocked.Exchange in KillProcessOnly, so a kill from outside the lock and one
    /// inside it cannot both dispose the same process.
    /// </summary>
    private Process? _process;
    private string? _configMessage;
    private bool _disposed;

    public CalroriaProcessClient(string executableFileName, ILogger<CalroriaProcessClient> logger)
    {
        _executableFileName = executableFileName;
        _logger = logger;
    }

    public void SetConfigMessage(string configMessage)
    {
        _configMessage = configMessage;
    }

    public async Task<string> SendAsync(string payload, CancellationToken cancellationToken = default)
    {
        await _sendLock.WaitAsync(cancellationToken);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            var process = _process;
            if (process == null || process.HasExited)
            {
                process = StartProcess();
                // The replay's reply is read and dropped so that the next line read belongs to the
                // payload. A payload equal to the stored config is not sent twice.
                if (_configMessage != null && _configMessage != payload)
                    await ExchangeAsync(process, _configMessage, cancellationToken);
            }

            return await ExchangeAsync(process, payload, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // A reply still on its way would be read as the answer to the next request.
            KillProcessOnly();
            throw;
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public void KillProcessOnly()
    {
        var process = Interlocked.Exchange(ref _process, null);
        if (process == null)
            return;

        try
        {
            // Killing the whole tree also ends processes the tool started. A failure is logged,
            // and the handle is still disposed.
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not stop {ExecutableFileName}.", _executableFileName);
        }
        finally
        {
            process.Dispose();
        }
    }

    private Process StartProcess()
    {
        // Disposes an exited process still held in the field before the new process replaces it.
        KillProcessOnly();

        var startInfo = new ProcessStartInfo(Path.Combine(Program.CalroriaDirectory, _executableFileName))
        {
            WorkingDirectory = Program.CalroriaDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = new UTF8Encoding(false),
        };

        var process = Process.Start(startInfo)
                      ?? throw new InvalidOperationException($"{_executableFileName} could not be started.");
        _logger.LogInformation("Started {ExecutableFileName}. ProcessId={ProcessId}", _executableFileName, process.Id);
        _process = process;
        return process;
    }

    private async Task<string> ExchangeAsync(Process process, string payload, CancellationToken cancellationToken)
    {
        // CRLF pairs are replaced first, then lone CR and LF, each by one space, so the payload
        // stays one line; for example "a\r\nb" is sent as "a b".
        await process.StandardInput.WriteLineAsync(
            payload.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').AsMemory(),
            cancellationToken);
        await process.StandardInput.FlushAsync(cancellationToken);

        return await process.StandardOutput.ReadLineAsync(cancellationToken)
               ?? throw new InvalidOperationException($"{_executableFileName} ended without a reply.");
    }

    public void Dispose()
    {
        // Set before the kill, so a send that takes the lock afterwards throws instead of starting
        // a new process.
        _disposed = true;
        KillProcessOnly();
    }
}
