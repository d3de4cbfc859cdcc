/*
 * JSON bodies of gateway packets. PacketCodec pairs each class with a NetMsgId and serialises it
 * as UTF-8 JSON after the three-byte header. Property names are therefore part of the wire format,
 * and the string defaults stand in when a field is absent from the JSON.
 */
namespace VelteDor.Shared.Protocol.Messages;

/// <summary>
/// Carries the player id assigned to a session.
/// </summary>
public class ConnectAccept
{
    public int PlayerId { get; set; }
}

public class DisconnectNotify
{
    public int PlayerId { get; set; }
}

public class CheckUsernameRequest
{
    public string Username { get; set; } = "";
}

/// <summary>
/// Mirrors CheckUsernameResult, except that Message can be null here.
/// </summary>
public class CheckUsernameResponse
{
    public bool Exists { get; set; }
    public bool CanRegister { get; set; }
    public string? Message { get; set; }
}

public class RegisterRequest
{
    public string Username { get; set; } = "";
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
}

public class RegisterConfirmRequest
{
    public string Email { get; set; } = "";
    public string Code { get; set; } = "";
}

public class LoginRequest
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
}

public class RefreshRequest
{
    public string RefreshToken { get; set; } = "";
}

/// <summary>
/// The fields match the ones AuthResult fills on a successful login, code confirmation or refresh.
/// </summary>
public class AuthSuccess
{
    public long AccountId { get; set; }
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public int ExpiresInSeconds { get; set; }
}

public class AuthFailure
{
    /// <summary>
    /// A string rather than a number, so its values are not tied to NetMsgId.
    /// </summary>
    public string ReasonCode { get; set; } = "";
    public string Message { get; set; } = "";
}

public class RefreshSuccess
{
    public string AccessToken { get; set; } = "";
    /// <summary>
    /// Nullable, unlike in AuthSuccess, so a refresh answer may omit the refresh token.
    /// </summary>
    public string? RefreshToken { get; set; }
    public int ExpiresInSeconds { get; set; }
}
