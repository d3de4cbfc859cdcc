using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;
using VelteDor.Gateway;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Serialization;

// The gateway reads its settings from the environment, which the tests share.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelteDor.Gateway.Tests;

/// <summary>
/// One gateway for the whole run, started through the program's own entry point with accounts
/// on. The test is its game server (a UDP socket) and its email API (an HTTP listener).
/// </summary>
public static class TestGateway
{
    public const string Origin = "http://game.test";
    public const string RedirectUrl = "http://site.test/verified";

    private static readonly Lazy<Task<int>> Started = new(StartAsync);
    public static readonly UdpClient GameServer = new(new IPEndPoint(IPAddress.Loopback, 0));
    public static readonly Channel<string> Emails = Channel.CreateUnbounded<string>();

    public static Task<int> PortAsync() => Started.Value;

    private static async Task<int> StartAsync()
    {
        Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DB_CONNECTION_STRING")),
            "DB_CONNECTION_STRING is not set: run the tests with ./test.sh");
        var port = FreeTcpPort();
        var mailPort = FreeTcpPort();
        var mail = new HttpListener();
        mail.Prefixes.Add($"http://127.0.0.1:{mailPort}/");
        mail.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await mail.GetContextAsync();
                using (var reader = new StreamReader(context.Request.InputStream))
                    await Emails.Writer.WriteAsync(await reader.ReadToEndAsync());
                await context.Response.OutputStream.WriteAsync("{\"id\":\"test\"}"u8.ToArray());
                context.Response.Close();
            }
        });

        Environment.SetEnvironmentVariable("BRADAZO_ALLOWED_WEB_ORIGINS", Origin);
        Environment.SetEnvironmentVariable("JWT_SECRET", "a signing key for the tests, longer than 32 bytes");
        Environment.SetEnvironmentVariable("RESEND_API_KEY", "re_test_key");
        Environment.SetEnvironmentVariable("RESEND_API_URL", $"http://127.0.0.1:{mailPort}");
        Environment.SetEnvironmentVariable("SITE_BASE_URL", $"http://127.0.0.1:{port}");
        Environment.SetEnvironmentVariable("EMAIL_VERIFY_REDIRECT_URL", RedirectUrl);

        var args = new[] { "--port", port.ToString(), "--gameserverport", ((IPEndPoint)GameServer.Client.LocalEndPoint!).Port.ToString() };
        var main = typeof(WebSocketGateway).Assembly.EntryPoint!;
        _ = Task.Factory.StartNew(() => main.Invoke(null, new object[] { args }), TaskCreationOptions.LongRunning);

        using var http = new HttpClient();
        for (var i = 0; ; i++)
        {
            try
            {
                await http.GetAsync($"http://127.0.0.1:{port}/");
                return port;
            }
            catch (HttpRequestException) when (i < 300)
            {
                await Task.Delay(100);
            }
        }
    }

    private static int FreeTcpPort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public static async Task<ClientWebSocket> ConnectAsync(string origin = Origin)
    {
        var port = await PortAsync();
        var ws = new ClientWebSocket();
        ws.Options.SetRequestHeader("Origin", origin);
        ws.Options.CollectHttpResponseDetails = true;
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/ws"), Timeout());
        return ws;
    }

    public static CancellationToken Timeout() => new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;

    public static Task SendAsync(this ClientWebSocket ws, byte[] packet)
        => ws.SendAsync(packet, WebSocketMessageType.Binary, true, Timeout());

    public static async Task<T> RequestAsync<T>(this ClientWebSocket ws, NetMsgId id, object message)
    {
        await ws.SendAsync(PacketCodec.Encode(id, message));
        return (T)(await ws.ReceiveMessageAsync())!;
    }

    public static async Task<object?> ReceiveMessageAsync(this ClientWebSocket ws)
    {
        var buffer = new byte[65536];
        var result = await ws.ReceiveAsync(buffer, Timeout());
        Assert.True(PacketCodec.TryDecode(buffer[..result.Count], out _, out var message));
        return message;
    }

    public static async Task<string> NextEmailTextAsync()
        => JsonDocument.Parse(await Emails.Reader.ReadAsync(Timeout())).RootElement.GetProperty("text").GetString()!;
}
