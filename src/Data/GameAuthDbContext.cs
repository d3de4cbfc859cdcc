/*
 * Maps the accounts, pending registrations and refresh tokens to their tables, with unique indexes
 * and the refresh-token-to-account key. The factory builds a fresh context from fixed options on
 * each call. AuthService and MasterStatsService each create and dispose one per operation.
 */
using Microsoft.EntityFrameworkCore;

namespace VelteDor.Data;

public class GameAuthDbContext : DbContext
{
    public GameAuthDbContext(DbContextOptions<GameAuthDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// Each access returns Set&lt;T&gt;() for the context, so the properties hold no state of their
    /// own.
    /// </summary>
    public DbSet<Account> Accounts => Set<Account>();
    public DbSet<PendingRegistration> PendingRegistrations => Set<PendingRegistration>();
    public DbSet<RefreshToken> RefreshTokens => Set<RefreshToken>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Account>().ToTable("accounts");
        // With the unique indexes, a duplicate Username or Email makes SaveChanges throw even when
        // the earlier AnyAsync checks passed.
        modelBuilder.Entity<Account>().HasIndex(a => a.Username).IsUnique();
        modelBuilder.Entity<Account>().HasIndex(a => a.Email).IsUnique();

        // One pending registration per email: registering again replaces it.
        modelBuilder.Entity<PendingRegistration>().ToTable("pending_registrations").HasKey(p => p.Email);

        modelBuilder.Entity<RefreshToken>().ToTable("refresh_tokens");
        modelBuilder.Entity<RefreshToken>().HasIndex(t => t.TokenHash).IsUnique();
        // The foreign key has no navigation properties on either side. A refresh token row must
        // name an existing account.
        modelBuilder.Entity<RefreshToken>().HasOne<Account>().WithMany().HasForeignKey(t => t.AccountId);
    }
}

public class Account
{
    /// <summary>
    /// By EF convention this long Id is the key and is generated by the database on insert.
    /// </summary>
    public long Id { get; set; }
    public string Username { get; set; } = "";
    // Stored lower-case, so uniqueness and lookups ignore case.
    public string Email { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime? LastLoginAt { get; set; }
    public string? LastLoginIp { get; set; }
}

public class PendingRegistration
{
    public string Email { get; set; } = "";
    public string Username { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    /// <summary>
    /// The PBKDF2 string of the six-digit code, in the same format as PasswordHash.
    /// </summary>
    public string CodeHash { get; set; } = "";
    /// <summary>
    /// Set from DateTime.UtcNow plus CodeLifetime and compared against UtcNow.
    /// </summary>
    public DateTime ExpiresAt { get; set; }
}

public class RefreshToken
{
    public long Id { get; set; }
    public string TokenHash { get; set; } = "";
    public long AccountId { get; set; }
    public DateTime ExpiresAt { get; set; }
    /// <summary>
    /// Set by RefreshAsync's conditional update. Revoked rows are kept, not deleted.
    /// </summary>
    public bool Revoked { get; set; }
}

public class GameAuthDbContextFactory : IDbContextFactory<GameAuthDbContext>
{
    private readonly DbContextOptions<GameAuthDbContext> _options;

    public GameAuthDbContextFactory(DbContextOptions<GameAuthDbContext> options)
    {
        _options = options;
    }

    /// <summary>
    /// Each call returns a new context, which the caller owns and must dispose.
    /// </summary>
    public GameAuthDbContext CreateDbContext() => new(_options);
}
