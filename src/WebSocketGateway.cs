/*
 * Serves the gateway. RunAsync resolves the game server once, builds the web app and blocks until
 * shutdown. Middleware rejects unauthorised /api requests before routing. Each /ws request goes to
 * AcceptClientAsync, which registers a ClientProxy in _clients, runs it to completion, then
 * removes it and counts its close reason. ReportStatsAsync runs in the background. Once a minute
 * it swaps the window counters under _statsGate and prints one line, plus a host line where
 * network sampling is supported.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using VelteDor.Auth.Services;
using VelteDor.Data.Services;

namespace VelteDor.Gateway;

/// <summary>
/// The HTTP side of the gateway: accepts game clients' WebSockets on /ws and gives each a
/// ClientProxy to the game server, serves the /api routes, and logs a stats line every minute.
/// </summary>
public class WebSocketGateway
{
    /// <summary>
    /// The nominal interval. ReportStatsAsync divides by the measured elapsed time, not by this
    /// value.
    /// </summary>
    private static readonly TimeSpan StatsInterval = TimeSpan.FromSeconds(60);

    private readonly string _bind;
    private readonly int _port;
    private readonly string _gameServerHost;
    private readonly int _gameServerPort;
    private readonly bool _verbose;
    private readonly bool _trace;
    private readonly AuthService? _authService;
    private readonly MasterStatsService? _masterStatsService;

    /// <summary>
    /// Keyed by each proxy's ClientId. The stats loop enumerates it without taking _statsGate.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ClientProxy> _clients = new();

    // The current stats window, guarded by _statsGate.
    private readonly object _statsGate = new();
    /// <summary>
    /// The peak is reset to the current count at each report, so a window's peak is at least the
    /// number of clients open when it began.
    /// </summary>
    private int _peakClients, _openedInWindow, _closedInWindow;
    /// <summary>
    /// The dictionary is replaced rather than cleared, so the report can use the old one after
    /// leaving the lock.
    /// </summary>
    private Dictionary<string, int> _closedByReason = new();

    public WebSocketGateway(string bind, int port, string gameServerHost, int gameServerPort, bool verbose,
        AuthService? authService, MasterStatsService? masterStatsService, bool trace)
    {
        _bind = bind;
        _port = port;
        _gameServerHost = gameServerHost;
        _gameServerPort = gameServerPort;
        _verbose = verbose;
        _authService = authService;
        _masterStatsService = masterStatsService;
        _trace = trace;
    }

    /// <summary>Serves until the process is stopped.</summary>
    public async Task RunAsync()
    {
        // The address is resolved once at start, so later DNS changes do not reach running
        // proxies.
        var gameServer = new IPEndPoint(await ResolveHostAsync(_gameServerHost), _gameServerPort);
        Console.WriteLine($"[Gateway] Game server: {gameServer}");

        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls($"http://{_bind}:{_port}");
        // The framework's per-request lines would drown the gateway's own.
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.UseWebSockets();

        // Every /api route is checked here, before it is routed.
        app.Use(async (context, next) =>
        {
            // StartsWithSegments matches "/api" and "/api/...", but not a path such as "/apix".
            if (context.Request.Path.StartsWithSegments("/api")
                && !GatewayClientAccess.TryAuthorizeHttpApi(context, out var denyReason))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                await context.Response.WriteAsync(denyReason);
                return;
            }
            await next(context);
        });

        // Map, not MapGet, so any method reaches the handler. A request that is not a WebSocket
        // upgrade gets 400 there.
        app.Map("/ws", context => AcceptClientAsync(context, gameServer));

        // Without an AuthService, this route does not exist and the link gets a 404 after passing
        // the middleware.
        if (_authService is { } auth)
        {
            app.MapGet("/api/auth/verify-email", async (string? token) =>
            {
                var result = await auth.ConfirmEmailLinkAsync(token);
                // Success sends a redirect to the configured URL. Failure returns the message as
                // plain text with status 400.
                return result.IsSuccess
                    ? Results.Redirect(auth.EmailRedirectUrl)
                    : Results.Text(result.Message, statusCode: StatusCodes.Status400BadRequest);
            });
        }

        if (_masterStatsService is { } masterStats)
        {
            app.MapGet("/api/master-stats/summary", async () => Results.Json(await masterStats.GetSummaryAsync()));
            // The more specific /summary route wins. Any other path under master-stats falls
            // through to this catch-all and gets 404.
            app.Map("/api/master-stats/{**rest}", () => Results.NotFound());
        }

        // Started without awaiting. The loop ends when ApplicationStopping is cancelled.
        _ = ReportStatsAsync(app.Lifetime.ApplicationStopping);
        Console.WriteLine($"[Gateway] Listening on http://{_bind}:{_port} (WebSocket: /ws)");
        await app.RunAsync();
    }

    /// <summary>An address as it is, else the name's first IPv4 address: each proxy's UDP socket
    /// is IPv4.</summary>
    private static async Task<IPAddress> ResolveHostAsync(string host)
    {
        if (IPAddress.TryParse(host, out var address))
            return address;
        var addresses = await Dns.GetHostAddressesAsync(host);
        // Falls back to the first address of any family, so a name with only IPv6 addresses yields
        // an IPv6 address.
        return addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses[0];
    }

    private async Task AcceptClientAsync(HttpContext context, IPEndPoint gameServer)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        if (!GatewayClientAccess.TryAuthorizeWebSocket(context, out var denyReason))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            await context.Response.WriteAsync(denyReason);
            return;
        }

        // Both are disposed when the method returns, after the finally block has recorded the
        // close.
        using var webSocket = await context.WebSockets.AcceptWebSocketAsync();
        using var proxy = new ClientProxy(Guid.NewGuid(), webSocket, gameServer, _verbose, _authService,
            context.Connection.RemoteIpAddress?.ToString(), _trace);

        // The client is added before the count is read, so the peak includes this connection.
        _clients[proxy.ClientId] = proxy;
        lock (_statsGate)
        {
            _openedInWindow++;
            _peakClients = Math.Max(_peakClients, _clients.Count);
        }
        if (_verbose)
            Console.WriteLine($"[Gateway] Client {proxy.ClientId} connected from {proxy.ClientIp}");

        try
        {
            await proxy.RunAsync();
        }
        finally
        {
            _clients.TryRemove(proxy.ClientId, out _);
            var reason = proxy.CloseReason ?? "closed";
            // The kind is the text before the first colon. "timeout: idle" counts as "timeout",
            // and a reason with no colon, or one starting with ':', is kept whole.
            var colon = reason.IndexOf(':');
            lock (_statsGate)
            {
                _closedInWindow++;
                var kind = colon > 0 ? reason[..colon] : reason;
                // GetValueOrDefault returns 0 for a new kind, so the first close of a kind stores
                // 1.
                _closedByReason[kind] = _closedByReason.GetValueOrDefault(kind) + 1;
            }
            if (_verbose)
                Console.WriteLine($"[Gateway] Client {proxy.ClientId} closed ({reason})");
        }
    }

    private async Task ReportStatsAsync(CancellationToken stopping)
    {
        var counters = HostNetSampler.ReadCounters();
        var windowStarted = Stopwatch.GetTimestamp();
        using var timer = new PeriodicTimer(StatsInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(stopping))
            {
                // The window's real length, measured since the last tick, is used for per-second
                // rates.
                var seconds = Stopwatch.GetElapsedTime(windowStarted).TotalSeconds;
                windowStarted = Stopwatch.GetTimestamp();

                // The per-client figures are collected before the lock, so the proxies' counters
                // are never read while _statsGate is held.
                var perClient = _clients.Values.Select(p => new ClientWindow(p.ClientId, p.ClientIp,
                    p.Counters.TakeWindow(p.Outbound.TakeWindow()),
                    p.Outbound.Count, p.Outbound.QueuedBytes, p.Outbound.OldestAgeMs())).ToList();

                int peak, opened, closed;
                Dictionary<string, int> closedByReason;
                lock (_statsGate)
                {
                    peak = _peakClients;
                    opened = _openedInWindow;
                    closed = _closedInWindow;
                    closedByReason = _closedByReason;
                    // The next window starts with the current count as its peak.
                    _peakClients = _clients.Count;
                    _openedInWindow = _closedInWindow = 0;
                    _closedByReason = new Dictionary<string, int>();
                }
                Console.WriteLine(GatewayStatsFormatter.Build(seconds, _clients.Count, peak, opened, closed, closedByReason, perClient));

                if (HostNetSampler.IsSupported)
                {
                    // The previous sample is kept so each Delta covers one window.
                    var previous = counters;
                    counters = HostNetSampler.ReadCounters();
                    var tcp = HostNetSampler.SummariseTcp(_port);
                    // SummariseTcp can return null. The '?.' accesses then print empty text
                    // instead of throwing.
                    Console.WriteLine($"[GatewayStats] host | tcp :{_port} {tcp?.Connections} conns, send queue {tcp?.TxQueueSum} B (max {tcp?.TxQueueMax}), "
                        + $"recv queue {tcp?.RxQueueSum} B, {tcp?.ConnectionsRetransmitting} retransmitting"
                        + $" | Udp.InErrors +{HostNetSampler.Delta(previous, counters, "Udp.InErrors")}"
                        + $", Udp.RcvbufErrors +{HostNetSampler.Delta(previous, counters, "Udp.RcvbufErrors")}"
                        + $", Tcp.RetransSegs +{HostNetSampler.Delta(previous, counters, "Tcp.RetransSegs")}"
                        + $", TcpExt.ListenOverflows +{HostNetSampler.Delta(previous, counters, "TcpExt.ListenOverflows")}");
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
