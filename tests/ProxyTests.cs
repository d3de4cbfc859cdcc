using System.Net.WebSockets;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;
using static VelteDor.Gateway.Tests.TestGateway;

namespace VelteDor.Gateway.Tests;

public class ProxyTests
{
    [Fact]
    public async Task CarriesClientToGameServerAndBackAndNotifiesDisconnect()
    {
        using var ws = await ConnectAsync();
        var connect = PacketCodec.Encode(NetMsgId.ConnectRequest, new { Name = "proxy-test" });
        await ws.SendAsync(connect);

        var datagram = await GameServer.ReceiveAsync(Timeout());
        Assert.Equal(connect, datagram.Buffer);

        await GameServer.SendAsync(PacketCodec.Encode(NetMsgId.ConnectAccept, new ConnectAccept { PlayerId = 4242 }), datagram.RemoteEndPoint);
        Assert.Equal(4242, Assert.IsType<ConnectAccept>(await ws.ReceiveMessageAsync()).PlayerId);

        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", Timeout());
        var notify = await GameServer.ReceiveAsync(Timeout());
        Assert.True(PacketCodec.TryDecode(notify.Buffer, out var id, out var message));
        Assert.Equal(NetMsgId.DisconnectNotify, id);
        Assert.Equal(4242, ((DisconnectNotify)message!).PlayerId);
    }

    [Fact]
    public async Task DropsOversizedMessageAndForwardsTheNext()
    {
        using var ws = await ConnectAsync();
        await ws.SendAsync(new byte[70_000]);
        var next = PacketCodec.Encode(NetMsgId.ConnectRequest, new { Name = "after-oversized" });
        await ws.SendAsync(next);

        Assert.Equal(next, (await GameServer.ReceiveAsync(Timeout())).Buffer);
    }

    [Fact]
    public async Task ForeignOriginGets403()
    {
        var uri = new Uri($"ws://127.0.0.1:{await PortAsync()}/ws");
        using var ws = new ClientWebSocket();
        ws.Options.SetRequestHeader("Origin", "http://evil.test");
        ws.Options.CollectHttpResponseDetails = true;
        await Assert.ThrowsAsync<WebSocketException>(() => ws.ConnectAsync(uri, Timeout()));
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, ws.HttpStatusCode);
    }
}
