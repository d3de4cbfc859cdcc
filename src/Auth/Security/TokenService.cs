using System.Security.Cryptography;
using System.Text;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using VelteDor.Auth.Configuration;

namespace VelteDor.Auth.Security;

/// <summary>
/// Access tokens are short-lived HS256 JWTs. Refresh tokens are random strings that the
/// database only ever sees as a SHA-256 hash, so a leaked table cannot be replayed.
/// </summary>
public class TokenService
{
    private readonly SigningCredentials _credentials;
    private readonly string _issuer;
    private readonly string _audience;
    private readonly TimeSpan _accessLifetime;
    private readonly JsonWebTokenHandler _handler = new();

    public TimeSpan RefreshTokenLifetime { get; }
    public int AccessTokenLifetimeSeconds => (int)_accessLifetime.TotalSeconds;

    private TokenService(byte[] key, string issuer, string audience, int accessMinutes, int refreshDays)
    {
        _credentials = new SigningCredentials(new SymmetricSecurityKey(key), SecurityAlgorithms.HmacSha256);
        _issuer = issuer;
        _audience = audience;
        _accessLifetime = TimeSpan.FromMinutes(accessMinutes);
        RefreshTokenLifetime = TimeSpan.FromDays(refreshDays);
    }

    public static TokenService FromConfiguration(string issuer, string audience, int accessMinutes, int refreshDays)
    {
        var key = Encoding.UTF8.GetBytes(DeploymentConfig.Require("JWT_SECRET", "signing key for access tokens (at least 32 characters)"));
        // HS256 refuses a key under 256 bits only when the first token is signed; failing here
        // turns that into a startup warning instead.
        if (key.Length < 32)
            throw new InvalidOperationException("JWT_SECRET must be at least 32 characters long.");
        return new TokenService(key, issuer, audience, accessMinutes, refreshDays);
    }

    public string CreateAccessToken(long accountId, string username)
    {
        return _handler.CreateToken(new SecurityTokenDescriptor
        {
            Issuer = _issuer,
            Audience = _audience,
            Expires = DateTime.UtcNow.Add(_accessLifetime),
            SigningCredentials = _credentials,
            Claims = new Dictionary<string, object>
            {
                [JwtRegisteredClaimNames.Sub] = accountId.ToString(),
                [JwtRegisteredClaimNames.UniqueName] = username
            }
        });
    }

    public string CreateRefreshToken() => Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));

    public static string HashRefreshToken(string token)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
}
