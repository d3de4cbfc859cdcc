using System.Net;
using System.Text.RegularExpressions;
using VelteDor.Auth.Configuration;
using VelteDor.Auth.Security;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using static VelteDor.Gateway.Tests.TestGateway;

namespace VelteDor.Gateway.Tests;

public class AccountTests
{
    private static string NewName() => "u" + Guid.NewGuid().ToString("N")[..12];

    [Fact]
    public async Task RegisterConfirmLoginRefreshOverTheWebSocket()
    {
        using var ws = await ConnectAsync();
        var name = NewName();
        var email = $"{name}@mail.test";

        var check = await ws.RequestAsync<CheckUsernameResponse>(NetMsgId.CheckUsernameRequest, new CheckUsernameRequest { Username = name });
        Assert.True(check is { Exists: false, CanRegister: true });

        var pending = await ws.RequestAsync<AuthFailure>(NetMsgId.RegisterRequest, new RegisterRequest { Username = name, Email = email, Password = "secret-password" });
        Assert.Equal("PendingConfirmation", pending.ReasonCode);
        var code = Regex.Match(await NextEmailTextAsync(), @"code is (\d{6})").Groups[1].Value;
        var wrongCode = ((int.Parse(code) + 1) % 1_000_000).ToString("D6");

        var wrong = await ws.RequestAsync<AuthFailure>(NetMsgId.RegisterConfirmRequest, new RegisterConfirmRequest { Email = email, Code = wrongCode });
        Assert.Equal("InvalidCode", wrong.ReasonCode);
        var confirmed = await ws.RequestAsync<AuthSuccess>(NetMsgId.RegisterConfirmRequest, new RegisterConfirmRequest { Email = email, Code = code });
        Assert.NotEmpty(confirmed.AccessToken);

        check = await ws.RequestAsync<CheckUsernameResponse>(NetMsgId.CheckUsernameRequest, new CheckUsernameRequest { Username = name.ToUpperInvariant() });
        Assert.True(check is { Exists: true, CanRegister: false });

        var badLogin = await ws.RequestAsync<AuthFailure>(NetMsgId.LoginRequest, new LoginRequest { Username = name, Password = "not-the-password" });
        Assert.Equal("InvalidCredentials", badLogin.ReasonCode);
        var login = await ws.RequestAsync<AuthSuccess>(NetMsgId.LoginRequest, new LoginRequest { Username = name, Password = "secret-password" });
        Assert.Equal(confirmed.AccountId, login.AccountId);

        var refreshed = await ws.RequestAsync<RefreshSuccess>(NetMsgId.RefreshRequest, new RefreshRequest { RefreshToken = login.RefreshToken });
        Assert.NotEqual(login.RefreshToken, refreshed.RefreshToken);
        var reused = await ws.RequestAsync<AuthFailure>(NetMsgId.RefreshRequest, new RefreshRequest { RefreshToken = login.RefreshToken });
        Assert.Equal("InvalidToken", reused.ReasonCode);
    }

    [Fact]
    public async Task EmailLinkMakesTheAccountAndRedirects()
    {
        using var ws = await ConnectAsync();
        var name = NewName();
        await ws.RequestAsync<AuthFailure>(NetMsgId.RegisterRequest, new RegisterRequest { Username = name, Email = $"{name}@mail.test", Password = "secret-password" });
        var link = Regex.Match(await NextEmailTextAsync(), @"http\S+verify-email\?token=\S+").Value;

        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var response = await http.GetAsync(link);
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal(RedirectUrl, response.Headers.Location!.ToString());
        Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync(link)).StatusCode);

        var check = await ws.RequestAsync<CheckUsernameResponse>(NetMsgId.CheckUsernameRequest, new CheckUsernameRequest { Username = name });
        Assert.True(check.Exists);
    }

    /// <summary>Registers and confirms a new account over the WebSocket; returns its username and email.</summary>
    public static async Task<(string Name, string Email)> CreateAccountAsync()
    {
        using var ws = await ConnectAsync();
        var name = NewName();
        var email = $"{name}@mail.test";
        await ws.RequestAsync<AuthFailure>(NetMsgId.RegisterRequest, new RegisterRequest { Username = name, Email = email, Password = "secret-password" });
        var code = Regex.Match(await NextEmailTextAsync(), @"code is (\d{6})").Groups[1].Value;
        await ws.RequestAsync<AuthSuccess>(NetMsgId.RegisterConfirmRequest, new RegisterConfirmRequest { Email = email, Code = code });
        return (name, email);
    }

    [Theory]
    [InlineData("ab", "ok@mail.test", "secret-password", "Username")]
    [InlineData("bad name!", "ok@mail.test", "secret-password", "Username")]
    [InlineData("good_name", "not-an-email", "secret-password", "Email")]
    [InlineData("good_name", "ok@mail.test", "short", "Password")]
    public async Task RegisterRefusesInvalidInput(string username, string email, string password, string named)
    {
        using var ws = await ConnectAsync();
        var failure = await ws.RequestAsync<AuthFailure>(NetMsgId.RegisterRequest, new RegisterRequest { Username = username, Email = email, Password = password });
        Assert.Equal("InvalidInput", failure.ReasonCode);
        Assert.Contains(named, failure.Message);
    }

    [Fact]
    public async Task RegisterRefusesTakenUsernameAndEmail()
    {
        var (name, email) = await CreateAccountAsync();
        using var ws = await ConnectAsync();
        var nameTaken = await ws.RequestAsync<AuthFailure>(NetMsgId.RegisterRequest, new RegisterRequest { Username = name.ToUpperInvariant(), Email = "other-" + email, Password = "secret-password" });
        Assert.Equal("UsernameTaken", nameTaken.ReasonCode);
        var emailTaken = await ws.RequestAsync<AuthFailure>(NetMsgId.RegisterRequest, new RegisterRequest { Username = NewName(), Email = email.ToUpperInvariant(), Password = "secret-password" });
        Assert.Equal("EmailTaken", emailTaken.ReasonCode);
    }

    [Fact]
    public void PasswordHasherRefusesWrongPasswordAndForeignHashes()
    {
        var hasher = new PasswordHasher();
        var stored = hasher.Hash("secret-password");
        Assert.True(hasher.Verify("secret-password", stored));
        Assert.False(hasher.Verify("secret-passwore", stored));
        Assert.False(hasher.Verify("secret-password", stored[..^4] + "AAA="));
        Assert.False(hasher.Verify("secret-password", "plain-text"));
        Assert.False(hasher.Verify("secret-password", "PBKDF2-SHA256$1000$!!!$!!!"));
    }

    [Fact]
    public void EmailVerificationTokenRefusesChangedExpiredAndMalformed()
    {
        var service = new EmailVerificationTokenService("email-secret");
        Assert.True(service.TryValidate(service.CreateToken("a@mail.test", TimeSpan.FromMinutes(5)), out var email));
        Assert.Equal("a@mail.test", email);

        var other = new EmailVerificationTokenService("email-secret").CreateToken("b@mail.test", TimeSpan.FromMinutes(5));
        var forged = other.Split('.')[0] + "." + service.CreateToken("a@mail.test", TimeSpan.FromMinutes(5)).Split('.')[1];
        Assert.False(service.TryValidate(forged, out _));
        Assert.False(new EmailVerificationTokenService("another-secret").TryValidate(other, out _));
        Assert.False(service.TryValidate(service.CreateToken("a@mail.test", TimeSpan.FromMinutes(-1)), out _));
        Assert.False(service.TryValidate("not-a-token", out _));
        Assert.False(service.TryValidate("a.b.c", out _));
        Assert.False(service.TryValidate("!!.??", out _));
    }

    [Fact]
    public void DeploymentConfigPrefersConnectionStringThenPassword()
    {
        var saved = Environment.GetEnvironmentVariable("DB_CONNECTION_STRING");
        try
        {
            Environment.SetEnvironmentVariable("DB_CONNECTION_STRING", "Host=db.test");
            Environment.SetEnvironmentVariable("DB_PASSWORD", "pw");
            Assert.Equal("Host=db.test", DeploymentConfig.TryResolveConnectionString());

            Environment.SetEnvironmentVariable("DB_CONNECTION_STRING", " ");
            Environment.SetEnvironmentVariable("DB_HOST", "parts.test");
            var built = DeploymentConfig.TryResolveConnectionString();
            Assert.Contains("Host=parts.test", built);
            Assert.Contains("Password=pw", built);

            Environment.SetEnvironmentVariable("DB_PASSWORD", null);
            Assert.Null(DeploymentConfig.TryResolveConnectionString());
            Assert.Contains("DB_PASSWORD", Assert.Throws<InvalidOperationException>(() => DeploymentConfig.Require("DB_PASSWORD", "x")).Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable("DB_CONNECTION_STRING", saved);
            Environment.SetEnvironmentVariable("DB_PASSWORD", null);
            Environment.SetEnvironmentVariable("DB_HOST", null);
        }
    }
}
