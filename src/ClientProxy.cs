using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using VelteDor.Auth.Services;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;

namespace VelteDor.Gateway;

/// <summary>
/// Represents a single WebSocket client and its corresponding UDP proxy connection
/// to the game server. Handles bidirectional message forwarding.
/// </summary>
public class ClientProxy : IDisposable
{
    /// <summary>How long a client may go without receiving or sending data before the
    /// proxy held UDP session is dropped. What it excludes is a TCP connection that stays
    /// "open" with no application traffic at all (a browser that lost its gateway, a
    /// half-open socket, a dead proxy process) holding an entire session hostage forever.</summary>
    private const int InactivityTimeoutSeconds = 60;

    /// <summary>Largest message a client may send us in one WebSocket message. Without this
    /// cap the assembly buffer grows without limit while a client streams a single huge
    /// message.</summary>
    private const int MaxMessageSize = 65507;

    /// <summary>Socket read size. Must be at least MaxMessageSize, otherwise a single large
    /// message is read in several blocks (a message only ends at EndOfMessage, never between
    /// blocks, so the frame boundaries survive either way).</summary>
    private const int ReadChunkSize = 64 * 1024;

    /// <summary>How long the datagram at the head of the outbound queue may go unsent before
    /// we drop the client. This is generous enough to ride out a network hiccup but nothing
    /// a living client suffers.</summary>
    private const double SendStallLimitMs = 30000.0;

    private readonly Guid _clientId;
    private readonly WebSocket _webSocket;
    private readonly UdpClient _udpClient;
    private readonly IPEndPoint _gameServerEndpoint;
    private readonly CancellationTokenSource _cts;
    /// <summary>
    /// Written by the receive loop and the write loop, and read by the keep-alive loop.
    /// </summary>
    private DateTime _lastActivity;
    private readonly bool _verbose;

    /// <summary>
    /// The datagrams the game server sent us, waiting for the WebSocket writer.
    ///
    /// This queue is the only thing between the gateway's UDP receive loop and a client's
    /// socket. Without it the receive loop would await the WebSocket send inline: one client
    /// that stopped reading its socket, or that is simply slower than the snapshot rate,
    /// would back the WebSocket buffers up, and the gateway would stop reading the game server.
    ///
    /// Datagrams are placed in the queue in the order they are received from the socket,
    /// which preserves the sender's sequence order through the gateway. When this queue is
    /// full, the client is dropped instead of buffering an unbounded amount of memory.
    /// </summary>
    private readonly GatewayOutboundQueue _outbound = new(4096, 4L * 1024 * 1024);

    /// <summary>The per-client byte and timing counters.</summary>
    private readonly ProxyCounters _counters = new();

    /// <summary>The outbound queue, for the admin dashboard's per-connection view.</summary>
    public GatewayOutboundQueue Outbound => _outbound;

    /// <summary>The per-client byte and timing counters.</summary>
    public ProxyCounters Counters => _counters;

    /// <summary>The client's IP address as the gateway sees it.</summary>
    public string ClientIp => _clientIpAddress;

    /// <summary>When this proxy (and its UDP session to the game server) was created.</summary>
    public DateTime OpenedUtc => _openedUtc;

    /// <summary>The player id the game server assigned to this connection, or null before login.</summary>
    public int? GamePlayerId => _playerId;

    private readonly DateTime _openedUtc = DateTime.UtcNow;
    private readonly bool _trace;
    private readonly AuthService? _authService;
    private readonly string? _clientIpAddress;
    private int? _playerId;

    /// <summary>
    /// Why this client is being closed. Written by whichever loop first notices trouble and read
    /// when the socket is torn down. It goes into the closing log line and onto the
    /// WebSocket close frame.
    /// </summary>
    private string? _closeReason;

    /// <summary>
    /// 0 while open and 1 once CloseAsync has started. It is only changed through
    /// Interlocked.Exchange.
    /// </summary>
    private int _closed;

    /// <summary>The write loop, which CloseAsync lets drain the outbound queue.</summary>
    private Task? _writeTask;

    public string? CloseReason => _closeReason;

    /// <summary>Record a reason, but only the first one: the first thing that went wrong is the
    /// most informative, and a later side effect of the same failure must not overwrite it.</summary>
    private void SetCloseReason(string reason) => Interlocked.CompareExchange(ref _closeReason, reason, null);

    /// <summary>
    /// WebSocket close reasons travel in a control frame whose payload is limited to 125 bytes
    /// (a 2-byte code followed by at most 123 bytes of UTF-8). A longer one does not merely get
    /// truncated by our library: the frame fails to encode at all, and nobody learns why the
    /// connection closed.
    ///
    /// Only the part before the first ':' is sent, the kind of reason that a client branches on,
    /// and it is cut to 100 characters.
    /// </summary>
    private static string WireReason(string? reason)
    {
        // A null or empty reason still produces a non-empty close description.
        if (string.IsNullOrEmpty(reason))
            return "gateway-closing";

        // Only a colon after the first character splits the reason. "slow-consumer: 12 messages
        // ..." goes out as "slow-consumer", while a reason that starts with ':' is sent whole.
        var colon = reason.IndexOf(':');
        var message = colon > 0 ? reason[..colon] : reason;
        return message.Length > 100 ? message[..100] : message;
    }

    public Guid ClientId => _clientId;
    public bool IsActive => !_cts.Token.IsCancellationRequested;

    public ClientProxy(Guid clientId, WebSocket webSocket, IPEndPoint gameServerEndpoint, bool verbose, AuthService? authService = null, string? clientIpAddress = null, bool trace = false)
    {
        _clientId = clientId;
        _webSocket = webSocket;
        _gameServerEndpoint = gameServerEndpoint;
        _verbose = verbose;
        _trace = trace;
        _authService = authService;
        _clientIpAddress = clientIpAddress;
        _cts = new CancellationTokenSource();
        _lastActivity = DateTime.UtcNow;

        // Create a dedicated UDP socket for this client (connected for efficiency)
        _udpClient = new UdpClient(0);
        // A connected UDP socket sends without naming an endpoint and only accepts datagrams from
        // the game server's address.
        _udpClient.Connect(_gameServerEndpoint);

        if (_verbose)
        {
            var localEndpoint = (IPEndPoint)_udpClient.Client.LocalEndPoint!;
            Console.WriteLine($"[ClientProxy] {_clientId}: Created UDP socket on local port {localEndpoint.Port}");
        }
    }

    /// <summary>
    /// Starts the bidirectional proxy loops: WebSocket->UDP, UDP->WebSocket,
    /// and keep-alive. Returns when any loop terminates.
    /// </summary>
    public async Task RunAsync()
    {
        if (_verbose)
            Console.WriteLine($"[ClientProxy] {_clientId}: Starting proxy loops");

        try
        {
            var wsToUdpTask = WebSocketToUdpLoop();
            var udpToWsTask = UdpReceiveLoop();
            _writeTask = WebSocketWriteLoop();
            var keepAliveTask = KeepAliveLoop();

            // WhenAny does not rethrow a loop's exception. Each loop records its own close reason,
            // so this catch only sees failures raised while starting the loops. The remaining
            // loops keep running until CloseAsync cancels them.
            await Task.WhenAny(wsToUdpTask, udpToWsTask, _writeTask, keepAliveTask);
        }
        catch (Exception ex)
        {
            SetCloseReason($"proxy-error: {ex.GetType().Name}: {ex.Message}");
            if (_verbose)
                Console.WriteLine($"[ClientProxy] {_clientId}: Error in proxy loop: {ex.Message}");
        }
        finally
        {
            // This runs however the loops ended, so every path goes through the single close
            // sequence.
            await CloseAsync();
        }
    }

    /// <summary>
    /// Reads messages from the WebSocket client and forwards them as UDP datagrams
    /// to the game server.
    /// </summary>
    private async Task WebSocketToUdpLoop()
    {
        var buffer = new byte[ReadChunkSize];
        var assembly = new MemoryStream(ReadChunkSize);

        while (!_cts.Token.IsCancellationRequested)
        {
            try
            {
                var receiveResult = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), _cts.Token);

                if (receiveResult.MessageType == WebSocketMessageType.Close)
                {
                    // TrimEnd drops the trailing space left when the close frame carried no
                    // description.
                    SetCloseReason($"client-closed: {(int?)receiveResult.CloseStatus} {receiveResult.CloseStatusDescription}".TrimEnd());
                    if (_verbose)
                        Console.WriteLine($"[ClientProxy] {_clientId}: WebSocket close received");
                    break;
                }

                // Text and other non-binary messages are ignored and do not count as activity for
                // the inactivity check.
                if (receiveResult.MessageType != WebSocketMessageType.Binary)
                    continue;

                _lastActivity = DateTime.UtcNow;

                // A legitimate client sends one packet per message; the assembly buffer exists
                // only for tolerance of a message spanning blocks. Past MaxMessageSize the
                // message is abandoned (its remaining blocks, if any, are consumed and dropped)
                // rather than being allowed to grow without bound toward memory exhaustion.
                if (assembly.Length + receiveResult.Count > MaxMessageSize)
                {
                    Console.WriteLine(
                        $"[ClientProxy] {_clientId}: dropping oversized WS message "
                        + $"({assembly.Length + receiveResult.Count} bytes > {MaxMessageSize})");
                    // Discard any partial message so the next message starts from an empty buffer.
                    assembly.SetLength(0);
                    // If this block already ended the message, there is nothing left to skip.
                    // Skipping anyway would swallow the next message.
                    if (!receiveResult.EndOfMessage && await SkipRestOfMessageAsync(buffer))
                        break;
                    continue;
                }

                assembly.Write(buffer, 0, receiveResult.Count);

                // A message that does not end in this block is still incoming.
                if (!receiveResult.EndOfMessage)
                    continue;

                // Capture the length before the reset below, because the stream's Length becomes 0
                // afterwards.
                int length = (int)assembly.Length;
                // An empty binary message is neither forwarded nor counted.
                if (length == 0)
                    continue;
                _counters.OnWsRx(length);

                // Hand the datagram to UdpClient directly from the assembly buffer: it copies
                // before the async send, so the buffer can be reused without a second copy.
                var message = assembly.GetBuffer();
                // SetLength(0) keeps the underlying array, so `message` still holds this message's
                // bytes. Only `length`, captured above, says how many of them are valid. The rest
                // of the array is stale data from earlier messages.
                assembly.SetLength(0);

                // Check if this is an authentication message that should be processed locally
                if (length >= 3)
                {
                    // The message id is a little-endian ushort in bytes 1 and 2. For example, byte
                    // 1 = 0x34 and byte 2 = 0x12 give id 0x1234. At least 3 bytes are needed to
                    // read it.
                    var msgId = (ushort)(message[1] | (message[2] << 8));
                    if (IsAuthMessage(msgId) && _authService != null)
                    {
                        // GetBuffer returns the whole capacity-sized array, which is longer than
                        // the message. The decoder gets an exact copy of the first `length` bytes
                        // instead.
                        await HandleAuthMessage(message.AsSpan(0, length).ToArray());
                        continue;
                    }
                }

                // Forward to game server via dedicated UDP socket
                // Use async send to prevent blocking
                await _udpClient.SendAsync(message, length);

                if (_trace && length >= 3)
                    Console.WriteLine($"[ClientProxy] {_clientId}: WS→UDP {length} bytes (msgId={message[1] | (message[2] << 8)})");
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (WebSocketException ex)
            {
                SetCloseReason($"ws-receive-error: {ex.WebSocketErrorCode} {ex.Message}");
                if (_verbose)
                    Console.WriteLine($"[ClientProxy] {_clientId}: WebSocket error: {ex.Message}");
                break;
            }
            catch (SocketException ex)
            {
                SetCloseReason($"udp-send-error: {ex.SocketErrorCode} {ex.Message}");
                break;
            }
        }
    }

    /// <summary>Consume and discard the remainder of the current WebSocket message. Returns true
    /// when the client closed the socket meanwhile: the close is recorded here, as no further
    /// receive is possible.</summary>
    private async Task<bool> SkipRestOfMessageAsync(byte[] buffer)
    {
        while (!_cts.Token.IsCancellationRequested)
        {
            var r = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), _cts.Token);
            if (r.MessageType == WebSocketMessageType.Close)
            {
                SetCloseReason($"client-closed: {(int?)r.CloseStatus} {r.CloseStatusDescription}".TrimEnd());
                return true;
            }
            if (r.EndOfMessage)
                break;
        }
        return false;
    }

    /// <summary>
    /// Checks if a message ID is an authentication message that should be processed by the gateway.
    /// </summary>
    private static bool IsAuthMessage(ushort msgId)
    {
        return msgId switch
        {
            (ushort)NetMsgId.CheckUsernameRequest => true,  // Exists / CanRegister probe
            (ushort)NetMsgId.RegisterRequest => true,
            (ushort)NetMsgId.LoginRequest => true,
            (ushort)NetMsgId.RefreshRequest => true,
            (ushort)NetMsgId.RegisterConfirmRequest => true,
            _ => false
        };
    }

    /// <summary>
    /// Handles an authentication message locally and sends response to client.
    /// </summary>
    private async Task HandleAuthMessage(byte[] data)
    {
        // An auth message that cannot be decoded gets no reply at all.
        if (!PacketCodec.TryDecode(data, out NetMsgId msgType, out var payload))
        {
            if (_verbose)
                Console.WriteLine($"[ClientProxy] {_clientId}: Failed to decode auth message");
            return;
        }

        if (_verbose)
            Console.WriteLine($"[ClientProxy] {_clientId}: Handling auth message: {msgType}");

        byte[]? response = null;

        try
        {
            response = msgType switch
            {
                NetMsgId.CheckUsernameRequest => await HandleCheckUsername((CheckUsernameRequest)payload!),
                NetMsgId.RegisterRequest => await HandleRegister((RegisterRequest)payload!),
                NetMsgId.RegisterConfirmRequest => await HandleRegisterConfirm((RegisterConfirmRequest)payload!),
                NetMsgId.LoginRequest => await HandleLogin((LoginRequest)payload!),
                NetMsgId.RefreshRequest => await HandleRefresh((RefreshRequest)payload!),
                _ => null
            };

            if (response == null)
            {
                if (_verbose)
                    Console.WriteLine($"[ClientProxy] {_clientId}: Unhandled auth message type: {msgType}");
                return;
            }
        }
        catch (Exception ex)
        {
            // The exception text goes only to the log. The client receives a generic
            // INTERNAL_ERROR.
            Console.WriteLine($"[ClientProxy] {_clientId}: Auth error: {ex.Message}");
            response = PacketCodec.Encode(NetMsgId.AuthFailure, new AuthFailure
            {
                ReasonCode = "INTERNAL_ERROR",
                Message = "internal error"
            });
        }

        // Send response back to client
        if (response != null && _outbound.Enqueue(response, isSnapshot: false) == GatewayOutboundQueue.EnqueueResult.Overflow)
            SetCloseReason("slow-consumer: outbound queue full (auth reply)");
    }

    private async Task<byte[]> HandleCheckUsername(CheckUsernameRequest request)
    {
        var result = await _authService!.CheckUsernameAsync(request.Username);
        return PacketCodec.Encode(NetMsgId.CheckUsernameResponse, new CheckUsernameResponse
        {
            Exists = result.Exists,
            CanRegister = result.CanRegister,
            Message = result.Message
        });
    }

    private async Task<byte[]> HandleRegister(RegisterRequest request)
    {
        var result = await _authService!.RegisterAsync(request.Username, request.Email, request.Password, _clientIpAddress);

        // A pending confirmation is sent as an AuthFailure whose ReasonCode names the state. The
        // client tells it apart by that code.
        if (result.ResultType == AuthResultType.PendingConfirmation)
        {
            return PacketCodec.Encode(NetMsgId.AuthFailure, new AuthFailure
            {
                ReasonCode = result.ResultType.ToString(),
                Message = result.Message ?? "We sent a verification code to your email. Enter it to finish creating your account."
            });
        }

        if (result.IsSuccess)
        {
            return PacketCodec.Encode(NetMsgId.AuthSuccess, new AuthSuccess
            {
                AccountId = result.AccountId!.Value,
                AccessToken = result.AccessToken!,
                RefreshToken = result.RefreshToken!,
                ExpiresInSeconds = result.ExpiresInSeconds
            });
        }
        else
        {
            return PacketCodec.Encode(NetMsgId.AuthFailure, new AuthFailure
            {
                ReasonCode = result.ResultType.ToString(),
                Message = result.Message ?? "Registration failed"
            });
        }
    }

    private async Task<byte[]> HandleRegisterConfirm(RegisterConfirmRequest request)
    {
        var result = await _authService!.ConfirmRegistrationAsync(request.Email, request.Code, _clientIpAddress);

        if (result.IsSuccess)
        {
            return PacketCodec.Encode(NetMsgId.AuthSuccess, new AuthSuccess
            {
                AccountId = result.AccountId!.Value,
                AccessToken = result.AccessToken!,
                RefreshToken = result.RefreshToken!,
                ExpiresInSeconds = result.ExpiresInSeconds
            });
        }

        return PacketCodec.Encode(NetMsgId.AuthFailure, new AuthFailure
        {
            ReasonCode = result.ResultType.ToString(),
            Message = result.Message ?? "Invalid or expired verification code."
        });
    }

    private async Task<byte[]> HandleLogin(LoginRequest request)
    {
        var result = await _authService!.LoginAsync(request.Username, request.Password, _clientIpAddress);

        if (result.IsSuccess)
        {
            return PacketCodec.Encode(NetMsgId.AuthSuccess, new AuthSuccess
            {
                AccountId = result.AccountId!.Value,
                AccessToken = result.AccessToken!,
                RefreshToken = result.RefreshToken!,
                ExpiresInSeconds = result.ExpiresInSeconds
            });
        }
        else
        {
            return PacketCodec.Encode(NetMsgId.AuthFailure, new AuthFailure
            {
                ReasonCode = result.ResultType.ToString(),
                Message = result.Message ?? "Login failed"
            });
        }
    }

    private async Task<byte[]> HandleRefresh(RefreshRequest request)
    {
        var result = await _authService!.RefreshAsync(request.RefreshToken, _clientIpAddress);

        if (result.IsSuccess)
        {
            return PacketCodec.Encode(NetMsgId.RefreshSuccess, new RefreshSuccess
            {
                AccessToken = result.AccessToken!,
                RefreshToken = result.RefreshToken,
                ExpiresInSeconds = result.ExpiresInSeconds
            });
        }
        else
        {
            return PacketCodec.Encode(NetMsgId.AuthFailure, new AuthFailure
            {
                ReasonCode = result.ResultType.ToString(),
                Message = result.Message ?? "Refresh failed"
            });
        }
    }

    /// <summary>
    /// Uses the same id layout as the other checks: little-endian in bytes 1 and 2.
    /// </summary>
    private static bool IsSnapshot(byte[] datagram)
        => datagram.Length >= 3 && (datagram[1] | (datagram[2] << 8)) == (int)NetMsgId.Snapshot;

    /// <summary>
    /// Reads UDP datagrams from the game server and queues them for this client's WebSocket.
    /// Never awaits the client's socket: see <see cref="_outbound"/>.
    /// </summary>
    private async Task UdpReceiveLoop()
    {
        while (!_cts.Token.IsCancellationRequested)
        {
            try
            {
                var receiveResult = await _udpClient.ReceiveAsync(_cts.Token);
                _counters.OnUdpRx(receiveResult.Buffer.Length);

                // Capture our player id from the connect acceptance, so that a disconnect
                // (voluntary, idle or dropped) can be broadcast to the other players.
                if (receiveResult.Buffer.Length >= 3 && _playerId == null)
                {
                    var msgId = (ushort)(receiveResult.Buffer[1] | (receiveResult.Buffer[2] << 8));
                    if (msgId == (ushort)NetMsgId.ConnectAccept &&
                        PacketCodec.TryDecode(receiveResult.Buffer, out _, out var msg) &&
                        msg is ConnectAccept accept)
                    {
                        _playerId = accept.PlayerId;
                        if (_verbose)
                            Console.WriteLine($"[ClientProxy] {_clientId}: Captured PlayerId={_playerId}");
                    }
                }

                // Datagrams are queued in arrival order. Snapshots are flagged for the queue.
                var enqueueResult = _outbound.Enqueue(receiveResult.Buffer, IsSnapshot(receiveResult.Buffer));
                if (enqueueResult == GatewayOutboundQueue.EnqueueResult.Overflow)
                {
                    // Overflow ends this loop, and through WhenAny that ends the whole proxy.
                    SetCloseReason($"slow-consumer: {_outbound.Count} messages / {_outbound.QueuedBytes / 1024} KB queued for a client that is not reading");
                    break;
                }
                // Closed means CloseAsync already completed the queue.
                if (enqueueResult == GatewayOutboundQueue.EnqueueResult.Closed)
                    break;

                if (_trace && receiveResult.Buffer.Length >= 3)
                    Console.WriteLine($"[ClientProxy] {_clientId}: UDP→queue {receiveResult.Buffer.Length} bytes (msgId={receiveResult.Buffer[1] | (receiveResult.Buffer[2] << 8)}) {enqueueResult}");
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (SocketException ex)
            {
                SetCloseReason($"udp-receive-error: {ex.SocketErrorCode} {ex.Message}");
                if (_verbose)
                    Console.WriteLine($"[ClientProxy] {_clientId}: UDP error: {ex.Message}");
                break;
            }
        }
    }

    /// <summary>
    /// Drains the outbound queue onto this client's WebSocket.
    ///
    /// This is the only loop that touches <see cref="_webSocket"/> for sending, so the framework's
    /// "one send at a time" rule for WebSockets is satisfied without a lock covering the send.
    /// A single connection's send never slows another client's.
    /// </summary>
    private async Task WebSocketWriteLoop()
    {
        try
        {
            while (!_cts.Token.IsCancellationRequested)
            {
                await _outbound.WaitAsync(_cts.Token);
                // Drain everything queued before waiting again, so a burst is written back to
                // back.
                while (_outbound.TryDequeue(out var item, out var waitedMs))
                {
                    // Time the WebSocket write ALONE, with the queue wait reported beside it
                    // instead of inside it.
                    var sendStarted = Stopwatch.GetTimestamp();
                    await _webSocket.SendAsync(item.Data.AsMemory(), WebSocketMessageType.Binary, endOfMessage: true, _cts.Token);
                    // Timestamp ticks are converted to milliseconds. With Frequency = 10,000,000,
                    // a difference of 25,000 ticks gives 2.5 ms.
                    var sendMs = (Stopwatch.GetTimestamp() - sendStarted) * 1000.0 / Stopwatch.Frequency;
                    _counters.OnSent(item.Data.Length, waitedMs, sendMs);
                    // A completed write to the client counts as activity for the inactivity check.
                    _lastActivity = DateTime.UtcNow;

                    if (_trace && item.Data.Length >= 3)
                        Console.WriteLine($"[ClientProxy] {_clientId}: queue→WS {item.Data.Length} bytes (msgId={item.Data[1] | (item.Data[2] << 8)}) waited {waitedMs:F1} ms, send {sendMs:F1} ms");
                }

                // Only honour the completion flag once it has been drained: a proxy that ends
                // while a message is still queued must still deliver it.
                if (_outbound.IsCompleted)
                    break;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (WebSocketException ex)
        {
            SetCloseReason($"ws-send-error: {ex.WebSocketErrorCode} {ex.Message}");
            if (_verbose)
                Console.WriteLine($"[ClientProxy] {_clientId}: WebSocket send error: {ex.Message}");
        }
        catch (ObjectDisposedException)
        {
            // The socket went away underneath us mid-send; the session is already over and the
            // connection task will run the cleanup. Nothing sensible is left to do here.
        }
    }

    /// <summary>
    /// Reaps a proxy session that nobody is talking to, and one whose outbound queue has stalled.
    ///
    /// Runs on its own task rather than inside the receive loops, so the check does not depend
    /// on traffic arriving. Staleness is measured on _lastActivity, which advances when the
    /// client sends a message and when a message is written to the client.
    /// </summary>
    private async Task KeepAliveLoop()
    {
        while (!_cts.Token.IsCancellationRequested)
        {
            // The check runs every 5 s, so an idle session is dropped somewhere between 60 and
            // about 65 s. Cancellation throws out of Delay, which ends the loop.
            await Task.Delay(TimeSpan.FromSeconds(5), _cts.Token);

            var idleTime = DateTime.UtcNow - _lastActivity;
            if (idleTime.TotalSeconds > InactivityTimeoutSeconds)
            {
                SetCloseReason($"inactivity: nothing in either direction for {idleTime.TotalSeconds:F0} s");
                if (_verbose)
                    Console.WriteLine($"[ClientProxy] {_clientId}: Inactivity timeout ({idleTime.TotalSeconds:F1}s)");
                break;
            }

            // The mirror image of the inactivity check: a client who has not read a datagram
            // in 30 seconds. At real-time rates the queue head is never older than a few round
            // trips, so an old head means the TCP connection took the traffic and has been
            // quietly buffering it. Dropping the client is what makes the buffer finite.
            var stalled = _outbound.OldestAgeMs();
            // SendStallLimitMs is 30000 ms, so the head of the queue may be up to 30 s old before
            // the client is dropped.
            if (stalled > SendStallLimitMs)
            {
                SetCloseReason($"send-stalled: the oldest queued message has waited {stalled / 1000.0:F0} s ({_outbound.Count} queued)");
                break;
            }
        }
    }

    /// <summary>
    /// Cleanly closes the WebSocket and releases the dedicated UDP client.
    /// If the player has been identified (PlayerId captured from ConnectAccept),
    /// sends a DisconnectNotify to the game server so the other clients learn the
    /// player has left immediately instead of waiting for the idle-player timeout.
    /// </summary>
    public async Task CloseAsync(string? reason = null)
    {
        // CloseAsync can be reached from RunAsync's finally and from an outside caller. The
        // exchange lets only the first caller run the teardown.
        if (Interlocked.Exchange(ref _closed, 1) == 1)
            return;

        // A caller's reason is used only if no loop has recorded one yet. "closed" is the
        // fallback, so _closeReason is never null past this point.
        if (reason != null)
            SetCloseReason(reason);
        SetCloseReason("closed");
        if (_verbose)
            Console.WriteLine($"[ClientProxy] {_clientId}: Closing connection ({_closeReason})");

        // Wake the writer so it can drain its queue and stop, instead of waiting on input
        // that will never come. The loops are cancelled once it has, or after a bounded wait,
        // so that a client that stopped reading cannot hold up cleanup.
        _outbound.Complete();
        if (_writeTask != null)
            await Task.WhenAny(_writeTask, Task.Delay(TimeSpan.FromSeconds(3)));
        _cts.Cancel();

        // Send DisconnectNotify to game server if the player had logged in, so the
        // other clients see the player leave immediately instead of waiting for the
        // game server's idle-player timeout.
        if (_playerId is { } playerId)
        {
            try
            {
                var notify = new DisconnectNotify { PlayerId = playerId };
                var bytes = PacketCodec.Encode(NetMsgId.DisconnectNotify, notify);
                // This send takes no token, so it still goes out after _cts was cancelled above.
                await _udpClient.SendAsync(bytes, bytes.Length);
                if (_verbose)
                    Console.WriteLine($"[ClientProxy] {_clientId}: Sent DisconnectNotify for PlayerId={playerId}");
            }
            catch (Exception ex)
            {
                if (_verbose)
                    Console.WriteLine($"[ClientProxy] {_clientId}: Failed to send DisconnectNotify: {ex.Message}");
            }
        }

        try
        {
            // Closing is only attempted in Open or CloseReceived. In other states the handshake is
            // already done or impossible.
            if (_webSocket.State == WebSocketState.Open || _webSocket.State == WebSocketState.CloseReceived)
            {
                // The close handshake is bounded so that a dead peer cannot hold up cleanup.
                using var closeBudget = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await _webSocket.CloseAsync(
                    WebSocketCloseStatus.NormalClosure,
                    WireReason(_closeReason),
                    closeBudget.Token);
            }
        }
        catch
        {
            // The connection is already in a bad state
        }

        // The UDP socket is closed last, after the DisconnectNotify that depends on it has been
        // sent.
        _udpClient.Close();
    }

    public void Dispose()
    {
        // Dispose does not touch the WebSocket. Only CloseAsync closes it.
        _cts.Dispose();
        _udpClient.Dispose();
    }
}
