using System.Buffers.Binary;
using System.Text.Json;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Serialization;

/// <summary>
/// A packet is byte 0 the protocol version, bytes 1-2 the message id little-endian, then the
/// message as UTF-8 JSON. The header is fixed so that the gateway can route a packet by its id
/// without decoding the body.
/// </summary>
public static class PacketCodec
{
    public const byte ProtocolVersion = 1;
    private const int HeaderSize = 3;

    // Only these ids have a body that TryDecode can turn back into a message.
    private static readonly Dictionary<NetMsgId, Type> MessageTypes = new()
    {
        [NetMsgId.ConnectAccept] = typeof(ConnectAccept),
        [NetMsgId.DisconnectNotify] = typeof(DisconnectNotify),
        [NetMsgId.CheckUsernameRequest] = typeof(CheckUsernameRequest),
        [NetMsgId.CheckUsernameResponse] = typeof(CheckUsernameResponse),
        [NetMsgId.RegisterRequest] = typeof(RegisterRequest),
        [NetMsgId.RegisterConfirmRequest] = typeof(RegisterConfirmRequest),
        [NetMsgId.LoginRequest] = typeof(LoginRequest),
        [NetMsgId.RefreshRequest] = typeof(RefreshRequest),
        [NetMsgId.AuthSuccess] = typeof(AuthSuccess),
        [NetMsgId.AuthFailure] = typeof(AuthFailure),
        [NetMsgId.RefreshSuccess] = typeof(RefreshSuccess),
    };

    public static byte[] Encode(NetMsgId id, object message)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message, message.GetType());
        var packet = new byte[HeaderSize + body.Length];
        packet[0] = ProtocolVersion;
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(1), (ushort)id);
        body.CopyTo(packet, HeaderSize);
        return packet;
    }

    public static bool TryDecode(byte[] packet, out NetMsgId id, out object? message)
    {
        id = default;
        message = null;
        if (packet.Length < HeaderSize || packet[0] != ProtocolVersion)
            return false;

        id = (NetMsgId)BinaryPrimitives.ReadUInt16LittleEndian(packet.AsSpan(1));
        if (!MessageTypes.TryGetValue(id, out var type))
            return false;

        try
        {
            message = JsonSerializer.Deserialize(packet.AsSpan(HeaderSize), type);
        }
        catch (JsonException)
        {
            return false;
        }
        return message != null;
    }
}
