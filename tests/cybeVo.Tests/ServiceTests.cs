/*
 * Boots the real service in memory through WebApplicationFactory, with Calroria:Directory set to
 * the stubs/calroria folder, and checks REST and WebSocket relaying, tool choice by path, error
 * replies, idle cleanup, configuration replay, traffic capture and PFX selection. The asserts rely
 * on that folder's tools echoing the message in Result, naming themselves in tool and answering
 * SetConfig with ok. Parallel runs are off for the whole assembly because tests count tool
 * processes and write a shared PFX file into the output folder.
 */
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using cybeVo.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace cybeVo.Tests;

public sealed class ServiceTests
{
    /// <summary>
    /// Resolved five folders up from the test output; the absolute path also identifies tool
    /// processes in ToolProcessCount.
    /// </summary>
    private static readonly string ToolDirectory = Path.GetFullPath(
        Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/calroria"));

    /// <summary>
    /// The type argument only picks the assembly whose entry point is booted. Each factory runs its
    /// own host, so sessions, processes and settings are not shared between tests.
    /// </summary>
    internal static WebApplicationFactory<CalroriaService> CreateFactory(params (string Key, string Value)[] settings)
    {
        return new WebApplicationFactory<CalroriaService>().WithWebHostBuilder(builder =>
        {
            builder.UseSetting("Calroria:Directory", ToolDirectory);
            foreach (var (key, value) in settings)
                builder.UseSetting(key, value);
        });
    }

    internal static async Task<JsonElement> PostAsync(HttpClient client, string path, object? body = null)
    {
        // A null body posts no content, and a non-success status fails the test before parsing.
        var response = await client.PostAsync(path, body == null ? null : JsonContent.Create(body));
        response.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    private static async Task<string> ExchangeAsync(WebSocket webSocket, string message)
    {
        await webSocket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, default);
        // One ReceiveAsync into a 64 KiB buffer is taken as the whole reply, and only the bytes
        // received are decoded.
        var buffer = new byte[65536];
        var result = await webSocket.ReceiveAsync(buffer, default);
        return Encoding.UTF8.GetString(buffer, 0, result.Count);
    }

    /// <summary>
    /// Relative paths resolve against the in-memory server's base address, so "v6" becomes /v6 and
    /// no port or certificate is involved.
    /// </summary>
    private static Task<WebSocket> ConnectAsync(WebApplicationFactory<CalroriaService> factory, string path) =>
        factory.Server.CreateWebSocketClient().ConnectAsync(new Uri(factory.Server.BaseAddress, path), default);

    private static string Result(string reply) => JsonDocument.Parse(reply).RootElement.GetProperty("Result").GetString()!;

    /// <summary>
    /// Counts processes whose /proc command line holds the tool folder, so it works only on Linux.
    /// Entries that vanish or lack a readable cmdline raise IOException and are skipped.
    /// </summary>
    private static int ToolProcessCount() => Directory.GetDirectories("/proc").Count(directory =>
    {
        try
        {
            return File.ReadAllText(Path.Combine(directory, "cmdline")).Contains(ToolDirectory);
        }
        catch (IOException)
        {
            return false;
        }
    });

    [Fact]
    public async Task RestSetConfigAnswersUnderBothPrefixesWithItsNewSessionAsTab()
    {
        using var factory = CreateFactory();
        var client = factory.CreateClient();
        var sessions = factory.Services.GetRequiredService<SessionManager>();

        foreach (var prefix in new[] { "/calroria", "/v6/calroria" })
        {
            // SetConfig with no body under each prefix creates a new REST session; its
            // 16-character id comes back as tab and is registered in SessionManager.
            var reply = await PostAsync(client, prefix + "/SetConfig");

            Assert.Equal("ok", reply.GetProperty("Result").GetString());
            var tab = reply.GetProperty("tab").GetString()!;
            Assert.Equal(16, tab.Length);
            Assert.True(sessions.TryGetSession(tab, out _));
        }
    }

    [Fact]
    public async Task RestCommandsRelayTheirModelsToTheSessionOfTheirInfo()
    {
        using var factory = CreateFactory();
        var client = factory.CreateClient();
        var info = (await PostAsync(client, "/calroria/SetConfig")).GetProperty("tab").GetString()!;

        var found = await PostAsync(client, "/calroria/FindCertificate", new { info, issuer = "CN=Test" });
        // The model is relayed as data, with keyUsages null because it was omitted, tab fixed to
        // restAPI and info set to the session id. The HTTP reply then adds that id as tab.
        Assert.Equal(
            "{\"command\":\"FindCertificate\",\"data\":{\"info\":\"" + info + "\",\"issuer\":\"CN=Test\",\"keyUsages\":null},\"tab\":\"restAPI\",\"info\":\"" + info + "\"}",
            found.GetProperty("Result").GetString());
        Assert.Equal(info, found.GetProperty("tab").GetString());

        // The v6 prefix reaches the same session, so one info works under both prefixes.
        var decrypted = await PostAsync(client, "/v6/calroria/Decrypt", new { info, cipher = "abc" });
        Assert.Contains("\"command\":\"Decrypt\"", decrypted.GetProperty("Result").GetString());
        Assert.Equal(info, decrypted.GetProperty("tab").GetString());
    }

    [Fact]
    public async Task WebSocketRelaysEachMessageToTheToolOfItsPath()
    {
        using var factory = CreateFactory();
        // The path picks the tool: /v6 talks to calroria6.exe and / to calroria.exe, as the tool
        // field of each reply shows.
        using var v6 = await ConnectAsync(factory, "v6");
        using var plain = await ConnectAsync(factory, "/");

        // Sign on session a before SetConfig gets the tool's not-configured error; after SetConfig
        // the tool echoes the whole message in Result.
        Assert.Equal("Error: not configured", Result(await ExchangeAsync(v6, "{\"command\":\"Sign\",\"info\":\"a\"}")));
        Assert.Equal("ok", Result(await ExchangeAsync(v6, "{\"command\":\"SetConfig\",\"info\":\"a\"}")));
        var reply = JsonDocument.Parse(await ExchangeAsync(v6, "{\"command\":\"Sign\",\"data\":\"x\",\"info\":\"a\"}")).RootElement;
        Assert.Equal("{\"command\":\"Sign\",\"data\":\"x\",\"info\":\"a\"}", reply.GetProperty("Result").GetString());
        Assert.Equal("calroria6.exe", reply.GetProperty("tool").GetString());

        var plainReply = JsonDocument.Parse(await ExchangeAsync(plain, "{\"command\":\"SetConfig\",\"info\":\"a\"}")).RootElement;
        Assert.Equal("calroria.exe", plainReply.GetProperty("tool").GetString());

        // GetVersion without info, and CalroriaIsAlive for an unknown info, are still answered.
        Assert.Equal("GetVersion", JsonDocument.Parse(await ExchangeAsync(v6, "{\"command\":\"GetVersion\"}")).RootElement.GetProperty("command").GetString());
        Assert.Equal("ok, you are alive", Result(await ExchangeAsync(v6, "{\"command\":\"CalroriaIsAlive\",\"info\":\"unknown\"}")));
    }

    [Fact]
    public async Task WebSocketErrorsComeBackAsTextAndTheSocketStaysOpen()
    {
        using var factory = CreateFactory();
        var restInfo = (await PostAsync(factory.CreateClient(), "/calroria/SetConfig")).GetProperty("tab").GetString()!;
        using var webSocket = await ConnectAsync(factory, "v6");

        // A message without info, and one naming a REST session's id, both come back as text
        // starting with Error: instead of closing the socket.
        Assert.StartsWith("Error: ", await ExchangeAsync(webSocket, "{\"command\":\"Sign\"}"));
        Assert.StartsWith("Error: ", await ExchangeAsync(webSocket, "{\"command\":\"Sign\",\"info\":\"" + restInfo + "\"}"));

        Assert.Equal(WebSocketState.Open, webSocket.State);
        Assert.Equal("ok", Result(await ExchangeAsync(webSocket, "{\"command\":\"SetConfig\",\"info\":\"b\"}")));
    }

    [Fact]
    public async Task IdleProcessIsStoppedAndRestartedConfiguredThenTheIdleSessionIsRemoved()
    {
        // With checks every 0.1 s, a process idle past 1 s is expected to be gone within the 2 s
        // wait, while the session must survive until it has been idle for 4 s.
        using var factory = CreateFactory(
            ("Calroria:ProcessIdleTimeout", "00:00:01"),
            ("Calroria:SessionIdleTimeout", "00:00:04"),
            ("Calroria:IdleCheckInterval", "00:00:00.1"));
        var sessions = factory.Services.GetRequiredService<SessionManager>();
        using var webSocket = await ConnectAsync(factory, "v6");
        var before = ToolProcessCount();

        Assert.Equal("ok", Result(await ExchangeAsync(webSocket, "{\"command\":\"SetConfig\",\"info\":\"idle\"}")));
        Assert.Equal(before + 1, ToolProcessCount());
        await Task.Delay(2000);
        Assert.Equal(before, ToolProcessCount());

        // A WebSocket session's process counts keep-alives as activity.
        await ExchangeAsync(webSocket, "{\"command\":\"CalroriaIsAlive\",\"info\":\"idle\"}");
        var sign = "{\"command\":\"Sign\",\"info\":\"idle\"}";
        // Sign is echoed rather than refused, which shows the restarted process got the stored
        // SetConfig first.
        Assert.Equal(sign, Result(await ExchangeAsync(webSocket, sign)));
        Assert.True(sessions.TryGetSession("idle", out _));

        // Five quiet seconds pass the 4 s limit, so the session is removed and no tool process is
        // left.
        await Task.Delay(5000);
        Assert.False(sessions.TryGetSession("idle", out _));
        Assert.Equal(before, ToolProcessCount());
    }

    [Fact]
    public async Task ProcessClientReplaysItsConfigurationAfterKillProcessOnly()
    {
        using var factory = CreateFactory();
        // ActivatorUtilities takes the logger from the host's services and the file name from the
        // argument, giving a client outside any session.
        using var client = ActivatorUtilities.CreateInstance<CalroriaProcessClient>(factory.Services, "calroria.exe");
        var config = "{\"command\":\"SetConfig\",\"info\":\"c\"}";
        var sign = "{\"command\":\"Sign\",\"info\":\"c\"}";

        client.SetConfigMessage(config);
        Assert.Equal("ok", Result(await client.SendAsync(config)));
        // Only the process goes; the client keeps its config, so the next send starts a process,
        // replays the config and then sends Sign.
        client.KillProcessOnly();

        Assert.Equal(sign, Result(await client.SendAsync(sign)));
    }

    [Fact]
    public async Task CaptureRecordsRestAndWebSocketExchanges()
    {
        // Capture is read once when the store is made, so it is switched on per factory.
        using var factory = CreateFactory(("Calroria:DeveloperTrafficCapture", "true"));
        var store = factory.Services.GetRequiredService<DeveloperTrafficStore>();
        using var webSocket = await ConnectAsync(factory, "v6");

        var rest = await factory.CreateClient().PostAsync("/calroria/SetConfig", null);
        var restReply = await rest.Content.ReadAsStringAsync();
        await ExchangeAsync(webSocket, "{\"command\":\"SetConfig\",\"info\":\"w\"}");

        var entries = store.GetEntries();
        // Entries follow arrival order, REST then WebSocket. The REST entry's Response is the
        // exact body the HTTP client got, while the WebSocket entry holds the tool's reply.
        Assert.Equal(2, entries.Count);
        Assert.Equal(CalroriaSessionTransport.Rest, entries[0].Transport);
        Assert.Equal("SetConfig", entries[0].Command);
        Assert.StartsWith("{\"command\":\"SetConfig\",\"data\":", entries[0].Payload);
        Assert.Equal(restReply, entries[0].Response);
        Assert.Equal(CalroriaSessionTransport.WebSocket, entries[1].Transport);
        Assert.Equal("ok", Result(entries[1].Response!));
    }

    [Fact]
    public async Task CaptureOffPassesTrafficUntouched()
    {
        using var factory = CreateFactory();
        using var webSocket = await ConnectAsync(factory, "v6");

        var reply = await PostAsync(factory.CreateClient(), "/calroria/SetConfig");
        await ExchangeAsync(webSocket, "{\"command\":\"SetConfig\",\"info\":\"w\"}");

        Assert.Equal("ok", reply.GetProperty("Result").GetString());
        // With capture off, the same calls succeed and the store stays empty.
        Assert.Empty(factory.Services.GetRequiredService<DeveloperTrafficStore>().GetEntries());
    }

    [Fact]
    public async Task OnlyAValidPfxWithItsPrivateKeyIsUsed()
    {
        // Built directly with a null logger. The checked file is PfxFileName in the output folder,
        // so the test deletes it afterwards.
        var service = new CalroriaSslCertificateService(NullLogger<CalroriaSslCertificateService>.Instance);
        var path = Path.Combine(AppContext.BaseDirectory, CalroriaSslCertificateService.PfxFileName);
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var valid = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Same key, but the validity ended yesterday, so this file must be refused.
        using var expired = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-3), DateTimeOffset.UtcNow.AddDays(-1));
        // Loading only the raw certificate bytes drops the private key, so a PFX exported from it
        // has no key and must be refused.
        using var withoutKey = X509CertificateLoader.LoadCertificate(valid.RawData);

        try
        {
            File.WriteAllBytes(path, valid.Export(X509ContentType.Pfx, CalroriaSslCertificateService.PfxPassword));
            // The method returns the path of a file it accepts and null for each refused one.
            Assert.Equal(path, await service.TryEnsureValidPfxCertificateAsync());

            File.WriteAllBytes(path, expired.Export(X509ContentType.Pfx, CalroriaSslCertificateService.PfxPassword));
            Assert.Null(await service.TryEnsureValidPfxCertificateAsync());

            File.WriteAllBytes(path, withoutKey.Export(X509ContentType.Pfx, CalroriaSslCertificateService.PfxPassword));
            Assert.Null(await service.TryEnsureValidPfxCertificateAsync());
        }
        finally
        {
            File.Delete(path);
        }
    }
}
