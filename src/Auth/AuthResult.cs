/*
 * Carries the outcome of an account call: a result kind, an optional message and, after a
 * successful login, refresh or confirmation, the account id and token pair. A separate record
 * reports whether a username exists or can be registered.
 */
using VelteDor.Auth.Services;

namespace VelteDor.Auth;

public class AuthResult
{
    public AuthResultType ResultType { get; init; }
    public string? Message { get; init; }
    public long? AccountId { get; init; }
    public string? AccessToken { get; init; }
    public string? RefreshToken { get; init; }
    public int ExpiresInSeconds { get; init; }

    public bool IsSuccess => ResultType == AuthResultType.Success;

    public static AuthResult Failure(AuthResultType type, string message) => new() { ResultType = type, Message = message };
}

public class CheckUsernameResult
{
    public bool Exists { get; init; }
    public bool CanRegister { get; init; }
    public string Message { get; init; } = "";
}
