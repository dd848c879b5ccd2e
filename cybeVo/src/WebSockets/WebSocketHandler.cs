/*
 * Serves one WebSocket connection as a request/response loop. Each complete incoming message is
 * passed as raw text to CalroriaService, using the executable chosen from the request path. The
 * reply is sent back as a single text frame. Processing errors are logged and echoed to the
 * client, and the loop keeps running until the socket leaves the Open state or a close frame
 * arrives.
 */
using cybeVo.Services;
using System.Net.WebSockets;
using System.Text;

namespace cybeVo.WebSockets;

public sealed class WebSocketHandler
{
    private readonly CalroriaService _calroriaService;
    private readonly ILogger<WebSocketHandler> _logger;

    public WebSocketHandler(
        CalroriaService calroriaService,
        ILogger<WebSocketHandler> logger)
    {
        _calroriaService = calroriaService;
        _logger = logger;
    }

    public async Task HandleAsync(HttpContext context, WebSocket webSocket)
    {
        while (webSocket.State == WebSocketState.Open)
        {
            string? message = await ReceiveFullMessageAsync(
                webSocket,
                context.RequestAborted);

            // Null means the client sent a close frame, which ends the loop.
            if (message == null)
                break;

            _logger.LogInformation(
                "WebSocket raw message received. Chars={Chars}",
                message.Length);

            try
            {
                // Requests under the "/v6" path go to calroria6.exe, every other path to
                // calroria.exe; the match is case-insensitive.
                var calroriaExeName = context.Request.Path.StartsWithSegments("/v6", StringComparison.OrdinalIgnoreCase)
                    ? "calroria6.exe"
                    : "calroria.exe";

                var response = await _calroriaService.SendRawAsync(
                    message,
                    calroriaExeName,
                    CalroriaSessionTransport.WebSocket,
                    context.RequestAborted);

                var bytes =
                    Encoding.UTF8.GetBytes(response);

                // The whole response goes out as one text frame because endOfMessage is true.
                await webSocket.SendAsync(
                    bytes,
                    WebSocketMessageType.Text,
                    true,
                    context.RequestAborted);
            }
            catch (Exception ex)
            {
                // The connection stays open after an error; the client receives "Error: " followed
                // by the exception message.
                _logger.LogError(
                    ex,
                    "Error processing WebSocket message.");

                var errorBytes =
                    Encoding.UTF8.GetBytes(
                        "Error: " + ex.Message);

                await webSocket.SendAsync(
                    errorBytes,
                    WebSocketMessageType.Text,
                    true,
                    context.RequestAborted);
            }
        }
    }

    private static async Task<string?> ReceiveFullMessageAsync(
        WebSocket webSocket,
        CancellationToken cancellationToken)
    {
        // Messages larger than 4096 bytes arrive over several reads; each chunk is appended to the
        // stream until EndOfMessage is set.
        var buffer = new byte[4096];
        using var ms = new MemoryStream();

        WebSocketReceiveResult result;

        do
        {
            result = await webSocket.ReceiveAsync(
                buffer,
                cancellationToken);

            if (result.MessageType ==
                WebSocketMessageType.Close)
            {
                return null;
            }

            ms.Write(
                buffer,
                0,
                result.Count);

        } while (!result.EndOfMessage);

        // Decoding once at the end keeps a multi-byte UTF-8 character that is split across two
        // reads intact.
        return Encoding.UTF8.GetString(
            ms.ToArray());
    }
}
