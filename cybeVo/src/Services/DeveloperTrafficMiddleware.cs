/*
 * Records REST calls under the Calroria paths in DeveloperTrafficStore while capture is enabled.
 * It buffers the request body, swaps the response stream for a MemoryStream and runs the rest of
 * the pipeline. It then logs the command, payload, response text and elapsed milliseconds before
 * copying the buffered bytes to the client. When the pipeline throws, the entry stores the
 * exception text instead of a response, and the exception is rethrown.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.AspNetCore.Http.Extensions;

namespace cybeVo.Services
{
    public sealed class DeveloperTrafficMiddleware
    {
        private readonly RequestDelegate _next;

        public DeveloperTrafficMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(
            HttpContext context,
            DeveloperTrafficStore trafficStore)
        {
            // Only REST calls under the Calroria paths are captured, and only while capture is on;
            // everything else passes through untouched.
            if (!trafficStore.IsCaptureEnabled || !IsRestCalroriaRequest(context))
            {
                await _next(context);
                return;
            }

            var requestBody = await ReadRequestBodyAsync(context.Request);
            var command = GetCommand(context.Request.Path);
            // Each request gets a fresh scope, and the middleware reads its Request property after
            // _next returns.
            DeveloperTrafficContext.Current = new RestTrafficScope();

            var originalResponseBody = context.Response.Body;
            await using var capturedResponseBody = new MemoryStream();
            // Writes from the endpoint land in memory, so the client receives nothing until the
            // entry has been recorded and the copy below runs.
            context.Response.Body = capturedResponseBody;

            var stopwatch = Stopwatch.StartNew();
            try
            {
                await _next(context);

                var internalRequest = DeveloperTrafficContext.Current?.Request;

                capturedResponseBody.Position = 0;
                var responseBody = await new StreamReader(
                        capturedResponseBody,
                        Encoding.UTF8,
                        detectEncodingFromByteOrderMarks: true,
                        bufferSize: -1,
                        leaveOpen: true)
                    .ReadToEndAsync();

                // A command and payload set downstream take precedence over the values derived
                // from the path and the raw body.
                trafficStore.Add(
                    CalroriaSessionTransport.Rest,
                    internalRequest?.Command ?? command,
                    internalRequest?.Payload ?? requestBody,
                    responseBody,
                    null,
                    stopwatch.ElapsedMilliseconds);

                capturedResponseBody.Position = 0;
                // The stream is rewound first because reading the text left it at the end; without
                // that, the client would get an empty body.
                await capturedResponseBody.CopyToAsync(originalResponseBody, context.RequestAborted);
            }
            catch (Exception ex)
            {
                trafficStore.Add(
                    CalroriaSessionTransport.Rest,
                    command,
                    requestBody,
                    null,
                    ex.ToString(),
                    stopwatch.ElapsedMilliseconds);
                throw;
            }
            finally
            {
                // Runs even after a failure, so the scope does not leak and the server writes to
                // the real response stream again.
                DeveloperTrafficContext.Current = null;
                context.Response.Body = originalResponseBody;
            }
        }

        private static bool IsRestCalroriaRequest(HttpContext context)
        {
            if (context.WebSockets.IsWebSocketRequest)
                return false;

            // StartsWithSegments matches whole segments only, so "/Calroria/x" matches but
            // "/calroriax" does not.
            return context.Request.Path.StartsWithSegments(
                       "/calroria",
                       StringComparison.OrdinalIgnoreCase)
                   || context.Request.Path.StartsWithSegments(
                       "/v6/calroria",
                       StringComparison.OrdinalIgnoreCase);
        }

        private static async Task<string> ReadRequestBodyAsync(HttpRequest request)
        {
            // Buffering makes the body seekable, so it can be read here and rewound for the
            // endpoint. Without the rewinds, the endpoint would see an empty body.
            request.EnableBuffering();
            request.Body.Position = 0;

            using var reader = new StreamReader(
                request.Body,
                Encoding.UTF8,
                detectEncodingFromByteOrderMarks: true,
                bufferSize: -1,
                leaveOpen: true);

            var body = await reader.ReadToEndAsync();
            request.Body.Position = 0;

            // A blank body is replaced by the method, path and query, for example "GET
            // /calroria/status?x=1".
            return string.IsNullOrWhiteSpace(body)
                ? $"{request.Method} {request.Path}{request.QueryString}"
                : body;
        }

        /// <summary>
        /// Takes the last non-empty path segment, so "/v6/calroria/Sign/" gives "Sign"; the root
        /// path gives null.
        /// </summary>
        private static string? GetCommand(PathString path)
        {
            var segments = path.Value?.Split(
                '/',
                StringSplitOptions.RemoveEmptyEntries);

            return segments is { Length: > 0 }
                ? segments[^1]
                : null;
        }
    }
}
