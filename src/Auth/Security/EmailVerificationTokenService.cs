using System.Security.Cryptography;
using System.Text;
using Microsoft.IdentityModel.Tokens;

namespace VelteDor.Auth.Security;

/// <summary>
/// The token in an email verification link: "payload.signature", both Base64Url, where the
/// payload is "email|expiry (Unix seconds)" and the signature its HMAC-SHA256. Nothing is
/// stored: the link proves itself.
/// </summary>
public class EmailVerificationTokenService
{
    private readonly byte[] _key;

    public EmailVerificationTokenService(string secret)
    {
        _key = Encoding.UTF8.GetBytes(secret);
    }

    public string CreateToken(string email, TimeSpan validFor)
    {
        var expires = DateTimeOffset.UtcNow.Add(validFor).ToUnixTimeSeconds();
        var payload = Encoding.UTF8.GetBytes($"{email}|{expires}");
        return Base64UrlEncoder.Encode(payload) + "." + Base64UrlEncoder.Encode(HMACSHA256.HashData(_key, payload));
    }

    /// <summary>False for a token that was changed, has expired or is not one of ours.</summary>
    public bool TryValidate(string? token, out string email)
    {
        email = "";
        var parts = token?.Split('.');
        if (parts is not { Length: 2 })
            return false;

        try
        {
            var payload = Base64UrlEncoder.DecodeBytes(parts[0]);
            var signature = Base64UrlEncoder.DecodeBytes(parts[1]);
            if (!CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(_key, payload), signature))
                return false;

            var text = Encoding.UTF8.GetString(payload);
            var bar = text.LastIndexOf('|');
            if (bar <= 0 || !long.TryParse(text[(bar + 1)..], out var expires)
                || DateTimeOffset.UtcNow.ToUnixTimeSeconds() > expires)
                return false;

            email = text[..bar];
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
