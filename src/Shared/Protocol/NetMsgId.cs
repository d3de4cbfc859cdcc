namespace VelteDor.Shared.Protocol;

/// <summary>
/// Message ids, carried little-endian in bytes 1 and 2 of every packet. The values are part of
/// the wire format: never renumber one.
/// </summary>
public enum NetMsgId : ushort
{
    // Session, between the client and the game server
    ConnectRequest = 1,
    ConnectAccept = 2,
    DisconnectNotify = 3,
    Snapshot = 10,

    // Accounts, answered by the gateway itself
    CheckUsernameRequest = 100,
    CheckUsernameResponse = 101,
    RegisterRequest = 102,
    RegisterConfirmRequest = 103,
    LoginRequest = 104,
    RefreshRequest = 105,
    AuthSuccess = 110,
    AuthFailure = 111,
    RefreshSuccess = 112,
}
