// Stand-in for the game server: the real one is a separate program that is not part of this
// repository. It does only what the gateway needs to be tried end to end: it accepts players,
// sends them snapshots and forgets them on DisconnectNotify. There is no game in it.
using System.Net;
using System.Net.Sockets;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;

namespace VelteDor.Stubs;

public class GameServerStub
{
    private readonly UdpClient _udp;
    private readonly Dictionary<int, IPEndPoint> _players = new();
    private readonly object _gate = new();
    private int _nextPlayerId;
    private long _tick;

    public GameServerStub(int port)
    {
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        Console.WriteLine($"[GameServer] stand-in listening on UDP {_udp.Client.LocalEndPoint}");
    }

    public Task RunAsync() => Task.WhenAll(ReceiveLoopAsync(), SnapshotLoopAsync());

    private async Task ReceiveLoopAsync()
    {
        while (true)
        {
            var datagram = await _udp.ReceiveAsync();
            var data = datagram.Buffer;
            if (data.Length < 3)
                continue;
            var id = (NetMsgId)(data[1] | (data[2] << 8));
            Console.WriteLine($"[GameServer] {id} ({data.Length} bytes) from {datagram.RemoteEndPoint}");

            if (id == NetMsgId.ConnectRequest)
            {
                int playerId;
                lock (_gate)
                {
                    playerId = ++_nextPlayerId;
                    _players[playerId] = datagram.RemoteEndPoint;
                }
                var accept = PacketCodec.Encode(NetMsgId.ConnectAccept, new ConnectAccept { PlayerId = playerId });
                await _udp.SendAsync(accept, datagram.RemoteEndPoint);
                Console.WriteLine($"[GameServer] player {playerId} connected");
            }
            else if (PacketCodec.TryDecode(data, out _, out var message) && message is DisconnectNotify notify)
            {
                lock (_gate)
                    _players.Remove(notify.PlayerId);
                Console.WriteLine($"[GameServer] player {notify.PlayerId} disconnected (DisconnectNotify)");
            }
        }
    }

    // Ten snapshots a second to every connected player: the tick and who is connected.
    private async Task SnapshotLoopAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(100));
        while (await timer.WaitForNextTickAsync())
        {
            KeyValuePair<int, IPEndPoint>[] players;
            lock (_gate)
                players = _players.ToArray();
            if (players.Length == 0)
                continue;

            var snapshot = PacketCodec.Encode(NetMsgId.Snapshot, new { Tick = ++_tick, PlayerIds = players.Select(p => p.Key).ToArray() });
            foreach (var player in players)
                await _udp.SendAsync(snapshot, player.Value);
        }
    }
}
