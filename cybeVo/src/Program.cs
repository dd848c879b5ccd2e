/*
 * Hosts the local service. It registers the session, tool, traffic and certificate services as
 * singletons, adds the idle-check background service, listens only on localhost at Calroria:Port,
 * and serves both WebSocket clients and REST controllers. The TLS certificate is settled after
 * Build, once the tool folder is known: a valid PFX when the certificate service finds one,
 * otherwise a fresh self-signed localhost certificate. Every request passes the traffic middleware
 * first; WebSocket requests are then handled in place and never reach the controllers.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using cybeVo.Services;
using cybeVo.WebSockets;

namespace cybeVo;

public static class Program
{
    /// <summary>
    /// The folder of calroria.exe and calroria6.exe, from the Calroria:Directory setting; empty means
    /// the application folder.
    /// </summary>
    public static string CalroriaDirectory { get; private set; } = AppContext.BaseDirectory;

    public static async Task Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        builder.Services.AddSingleton<SessionManager>();
        builder.Services.AddSingleton<CalroriaService>();
        builder.Services.AddSingleton<DeveloperTrafficStore>();
        builder.Services.AddSingleton<WebSocketHandler>();
        builder.Services.AddSingleton<CalroriaSslCertificateService>();
        builder.Services.AddHostedService<SessionIdleService>();
        // A field missing from a request body stays null instead of failing validation.
        builder.Services.AddControllers(options =>
            options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true);

        // Null while Kestrel is configured. The selector captures the variable, and the variable
        // is assigned before RunAsync starts listening, so every handshake sees the final
        // certificate.
        X509Certificate2? certificate = null;
        builder.WebHost.ConfigureKestrel((context, options) =>
            options.ListenLocalhost(
                context.Configuration.GetValue<int>("Calroria:Port"),
                listenOptions => listenOptions.UseHttps(https => https.ServerCertificateSelector = (_, _) => certificate)));

        var app = builder.Build();

        // Read after Build because it comes from configuration. A blank value keeps the base
        // directory, and a relative value is made absolute against the current working directory.
        var directory = app.Configuration["Calroria:Directory"];
        if (!string.IsNullOrWhiteSpace(directory))
            CalroriaDirectory = Path.GetFullPath(directory);

        var pfxPath = await app.Services
            .GetRequiredService<CalroriaSslCertificateService>()
            .TryEnsureValidPfxCertificateAsync();
        certificate = pfxPath != null
            ? X509CertificateLoader.LoadPkcs12FromFile(pfxPath, CalroriaSslCertificateService.PfxPassword)
            : CreateSelfSignedCertificate();

        app.UseWebSockets();
        app.UseMiddleware<DeveloperTrafficMiddleware>();
        app.Use(async (context, next) =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                await next(context);
                return;
            }

            using var webSocket = await context.WebSockets.AcceptWebSocketAsync();
            await context.RequestServices.GetRequiredService<WebSocketHandler>().HandleAsync(context, webSocket);
        });
        app.MapControllers();

        await app.RunAsync();
    }

    /// <summary>
    /// The REST actions answer alike under both prefixes, so the tool is chosen by what the folder holds.
    /// </summary>
    public static string GetCalroriaExecutableName()
    {
        // calroria6.exe wins whenever it exists, so a folder holding both files runs
        // calroria6.exe; a folder holding neither still names calroria.exe.
        return File.Exists(Path.Combine(CalroriaDirectory, "calroria6.exe"))
            ? "calroria6.exe"
            : "calroria.exe";
    }

    /// <summary>
    /// Sets "tab" to the info the REST session runs under; a reply that is not a JSON object comes back
    /// unchanged.
    /// </summary>
    public static string AddTabToResponseJson(string response, string tab)
    {
        try
        {
            // Text that is not JSON throws JsonException, and JSON that is not an object (such as
            // an array or null) fails this test; either way the reply is kept as it was. For
            // example, {"Result":"ok"} with tab abc becomes {"Result":"ok","tab":"abc"}, and any
            // tab already there is overwritten.
            if (JsonNode.Parse(response) is not JsonObject obj)
                return response;

            obj["tab"] = tab;
            return obj.ToJsonString();
        }
        catch (JsonException)
        {
            return response;
        }
    }

    private static X509Certificate2 CreateSelfSignedCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var alternativeNames = new SubjectAlternativeNameBuilder();
        alternativeNames.AddDnsName("localhost");
        alternativeNames.AddIpAddress(IPAddress.Loopback);
        alternativeNames.AddIpAddress(IPAddress.IPv6Loopback);
        request.CertificateExtensions.Add(alternativeNames.Build());

        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        // The PFX round trip gives a certificate that carries its own private key, since both the
        // key and the created certificate are disposed when the method returns.
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }
}
