/*
 * Runs the account flow. Registration validates its input and stores one pending row per email,
 * holding the password hash and a hashed six-digit code, then emails the code and a signed link.
 * The code path and the link path both turn the pending row into an account and delete the row.
 * Code confirmation, login and refresh end in IssueTokensAsync, which saves a new hashed refresh
 * token and returns it with an access token. Refresh first revokes the presented token, so each
 * refresh token works once.
 */
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using VelteDor.Auth.Security;
using VelteDor.Data;

namespace VelteDor.Auth.Services;

/// <summary>
/// Only Success makes AuthResult.IsSuccess true. RegisterAsync answers PendingConfirmation when it
/// succeeds, because no account exists until the code or the link confirms it.
/// </summary>
public enum AuthResultType
{
    Success,
    PendingConfirmation,
    InvalidInput,
    UsernameTaken,
    EmailTaken,
    InvalidCredentials,
    InvalidCode,
    InvalidToken
}

/// <summary>
/// Accounts on PostgreSQL: registration with an emailed code (or link), login and refresh.
/// Each call uses its own DbContext, since one gateway serves many clients at once.
/// </summary>
public partial class AuthService
{
    /// <summary>
    /// Serves as the pending row's ExpiresAt and as the lifetime of the link token, so the code and
    /// the link expire at about the same time.
    /// </summary>
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(15);

    private readonly IDbContextFactory<GameAuthDbContext> _dbFactory;
    private readonly PasswordHasher _passwordHasher;
    private readonly TokenService _tokenService;
    private readonly TransactionalEmailService _emailService;
    private readonly EmailVerificationTokenService _emailTokens;
    private readonly string _siteBaseUrl;

    /// <summary>Where the verification link sends the browser once the account exists.</summary>
    public string EmailRedirectUrl { get; }

    public AuthService(IDbContextFactory<GameAuthDbContext> dbFactory, PasswordHasher passwordHasher, TokenService tokenService,
        TransactionalEmailService emailService, EmailVerificationTokenService emailTokens, string siteBaseUrl, string emailRedirectUrl)
    {
        _dbFactory = dbFactory;
        _passwordHasher = passwordHasher;
        _tokenService = tokenService;
        _emailService = emailService;
        _emailTokens = emailTokens;
        // The trailing '/' is trimmed because RegisterAsync appends "/api/auth/verify-email". A
        // base ending in '/' would otherwise give "//api".
        _siteBaseUrl = siteBaseUrl.TrimEnd('/');
        EmailRedirectUrl = emailRedirectUrl;
    }

    /// <summary>
    /// The pattern is anchored at both ends, so the whole name must be 3-20 ASCII letters, digits
    /// or '_'. "ab" and "bob!" fail, and "Bob_42" passes.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_]{3,20}$")]
    private static partial Regex UsernamePattern();

    private const string UsernameRule = "Username must be 3-20 letters, digits or '_'.";

    public async Task<CheckUsernameResult> CheckUsernameAsync(string username)
    {
        // A null name becomes "", which fails the pattern. The result then has Exists and
        // CanRegister both false, with the rule as its message.
        if (!UsernamePattern().IsMatch(username ?? ""))
            return new CheckUsernameResult { Message = UsernameRule };

        await using var db = _dbFactory.CreateDbContext();
        if (await AccountsNamed(db, username!).AnyAsync())
            return new CheckUsernameResult { Exists = true, Message = "That username is taken." };
        return new CheckUsernameResult { CanRegister = true, Message = "That username is available." };
    }

    public async Task<AuthResult> RegisterAsync(string username, string email, string password, string? clientIp)
    {
        email = (email ?? "").Trim().ToLowerInvariant();
        if (!UsernamePattern().IsMatch(username ?? ""))
            return AuthResult.Failure(AuthResultType.InvalidInput, UsernameRule);
        if (!MailAddress.TryCreate(email, out var address) || address.Address != email)
            return AuthResult.Failure(AuthResultType.InvalidInput, "Email is not a valid address.");
        // The length is counted in UTF-16 chars, and a null password counts as "".
        if ((password ?? "").Length < 8)
            return AuthResult.Failure(AuthResultType.InvalidInput, "Password must be at least 8 characters.");

        await using var db = _dbFactory.CreateDbContext();
        // The username is checked before the email, so a request where both are taken gets
        // UsernameTaken. The username check ignores case, while the email check is exact because
        // emails are already lower-case.
        if (await AccountsNamed(db, username!).AnyAsync())
            return AuthResult.Failure(AuthResultType.UsernameTaken, "That username is taken.");
        if (await db.Accounts.AnyAsync(a => a.Email == email))
            return AuthResult.Failure(AuthResultType.EmailTaken, "An account with that email already exists.");

        // The upper bound is exclusive, so the code is between 0 and 999999. "D6" pads it to six
        // digits, so 4217 becomes "004217".
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        // A second registration for the same email updates the existing row. It gets a new code
        // hash, password hash and expiry, so a code from an earlier email no longer verifies.
        var pending = await db.PendingRegistrations.FindAsync(email);
        if (pending == null)
        {
            pending = new PendingRegistration { Email = email };
            db.PendingRegistrations.Add(pending);
        }
        pending.Username = username!;
        pending.PasswordHash = _passwordHasher.Hash(password!);
        // The code is hashed with the salted password hasher, so the table never holds the six
        // digits themselves. ConfirmRegistrationAsync checks the code with Verify.
        pending.CodeHash = _passwordHasher.Hash(code);
        pending.ExpiresAt = DateTime.UtcNow.Add(CodeLifetime);
        // The row is saved before the email is sent. If sending throws, the exception reaches the
        // caller and the saved pending row remains.
        await db.SaveChangesAsync();

        // The link token signs only the email and an expiry. The gateway's /api/auth/verify-email
        // route passes it to ConfirmEmailLinkAsync.
        var link = $"{_siteBaseUrl}/api/auth/verify-email?token={Uri.EscapeDataString(_emailTokens.CreateToken(email, CodeLifetime))}";
        await _emailService.SendVerificationEmailAsync(email, username!, code, link);
        return new AuthResult { ResultType = AuthResultType.PendingConfirmation };
    }

    public async Task<AuthResult> ConfirmRegistrationAsync(string email, string code, string? clientIp)
    {
        // The email is normalised the same way as in RegisterAsync, so it finds the row stored
        // under that key.
        email = (email ?? "").Trim().ToLowerInvariant();
        await using var db = _dbFactory.CreateDbContext();
        var pending = await FindUnexpiredPendingAsync(db, email);
        // A missing row, an expired row and a wrong code all give the same InvalidCode answer. A
        // null code is checked as "" and fails.
        if (pending == null || !_passwordHasher.Verify(code ?? "", pending.CodeHash))
            return AuthResult.Failure(AuthResultType.InvalidCode, "Invalid or expired verification code.");

        // The account is saved first because the refresh token row needs the database-assigned
        // account.Id as its AccountId.
        var account = await CreateAccountAsync(db, pending);
        return await IssueTokensAsync(db, account);
    }

    /// <summary>The emailed link: makes the account for a pending registration without the code.</summary>
    public async Task<AuthResult> ConfirmEmailLinkAsync(string? token)
    {
        await using var db = _dbFactory.CreateDbContext();
        PendingRegistration? pending = null;
        // When the token fails its signature or expiry check, pending stays null. A link whose row
        // is already gone lands in the same failure, because confirming deletes the row.
        if (_emailTokens.TryValidate(token, out var email))
            pending = await FindUnexpiredPendingAsync(db, email);
        if (pending == null)
            return AuthResult.Failure(AuthResultType.InvalidToken, "This verification link is invalid, expired or already used.");

        var account = await CreateAccountAsync(db, pending);
        // No tokens are issued here, since the caller is a browser following the link. The gateway
        // only redirects it on success.
        return new AuthResult { ResultType = AuthResultType.Success, AccountId = account.Id };
    }

    public async Task<AuthResult> LoginAsync(string username, string password, string? clientIp)
    {
        await using var db = _dbFactory.CreateDbContext();
        // A null username becomes "". The pattern in RegisterAsync keeps empty names out, so no
        // account created there matches it.
        var account = await AccountsNamed(db, username ?? "").FirstOrDefaultAsync();
        // An unknown user and a wrong password answer alike, so login does not reveal which
        // usernames exist.
        if (account == null || !_passwordHasher.Verify(password ?? "", account.PasswordHash))
            return AuthResult.Failure(AuthResultType.InvalidCredentials, "Invalid username or password.");

        // These changes are tracked only, and IssueTokensAsync's SaveChangesAsync writes them
        // together with the new refresh token.
        account.LastLoginAt = DateTime.UtcNow;
        account.LastLoginIp = clientIp;
        return await IssueTokensAsync(db, account);
    }

    public async Task<AuthResult> RefreshAsync(string refreshToken, string? clientIp)
    {
        // The incoming token is hashed the same way as at issue, because only hashes are stored. A
        // null token is hashed as "".
        var hash = TokenService.HashRefreshToken(refreshToken ?? "");
        // One timestamp is captured so that the expiry test inside the update uses a fixed value.
        var now = DateTime.UtcNow;
        await using var db = _dbFactory.CreateDbContext();
        var stored = await db.RefreshTokens.FirstOrDefaultAsync(t => t.TokenHash == hash);
        // Revoking in one conditional update means that of two concurrent uses of the same token
        // only one wins.
        var revoked = stored == null ? 0 : await db.RefreshTokens
            .Where(t => t.Id == stored.Id && !t.Revoked && t.ExpiresAt > now)
            .ExecuteUpdateAsync(s => s.SetProperty(t => t.Revoked, true));
        // A count of 0 covers an unknown token, one already revoked, one expired, and the losing
        // side of a concurrent use.
        if (revoked == 0)
            return AuthResult.Failure(AuthResultType.InvalidToken, "Refresh token is invalid, expired or already used.");

        // The presented token is now revoked, and a new one is issued in its place.
        var account = await db.Accounts.SingleAsync(a => a.Id == stored!.AccountId);
        return await IssueTokensAsync(db, account);
    }

    /// <summary>A username is unique ignoring case, for every lookup.</summary>
    private static IQueryable<Account> AccountsNamed(GameAuthDbContext db, string username)
    {
        // The column is lower-cased in the query as well, so "Bob_42" finds a stored "bob_42".
        var lower = username.ToLowerInvariant();
        return db.Accounts.Where(a => a.Username.ToLower() == lower);
    }

    /// <summary>
    /// Expired rows are not deleted here. They are only skipped, so an expired registration reads
    /// the same as a missing one.
    /// </summary>
    private static Task<PendingRegistration?> FindUnexpiredPendingAsync(GameAuthDbContext db, string email)
        => db.PendingRegistrations.FirstOrDefaultAsync(p => p.Email == email && p.ExpiresAt > DateTime.UtcNow);

    /// <summary>
    /// Adding the account and removing the pending row go through one SaveChangesAsync, so they are
    /// written together or not at all.
    /// </summary>
    private static async Task<Account> CreateAccountAsync(GameAuthDbContext db, PendingRegistration pending)
    {
        var account = new Account
        {
            Username = pending.Username,
            Email = pending.Email,
            PasswordHash = pending.PasswordHash,
            CreatedAt = DateTime.UtcNow
        };
        db.Accounts.Add(account);
        db.PendingRegistrations.Remove(pending);
        await db.SaveChangesAsync();
        return account;
    }

    /// <summary>Saves any pending changes together with a new refresh token.</summary>
    private async Task<AuthResult> IssueTokensAsync(GameAuthDbContext db, Account account)
    {
        // The raw token is returned to the caller once. The database keeps only its SHA-256 hash.
        var refreshToken = _tokenService.CreateRefreshToken();
        db.RefreshTokens.Add(new RefreshToken
        {
            TokenHash = TokenService.HashRefreshToken(refreshToken),
            AccountId = account.Id,
            ExpiresAt = DateTime.UtcNow.Add(_tokenService.RefreshTokenLifetime)
        });
        await db.SaveChangesAsync();

        // ExpiresInSeconds gives the access token's lifetime. The refresh token's longer lifetime
        // is stored only in its row.
        return new AuthResult
        {
            ResultType = AuthResultType.Success,
            AccountId = account.Id,
            AccessToken = _tokenService.CreateAccessToken(account.Id, account.Username),
            RefreshToken = refreshToken,
            ExpiresInSeconds = _tokenService.AccessTokenLifetimeSeconds
        };
    }
}
