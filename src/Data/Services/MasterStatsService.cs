/*
 * Counts accounts and pending registrations for the dashboard. The counting runs inside the cache
 * under the single key "summary", so repeated calls within the cache's ttl reuse one result. The
 * four counts run one after another on one context.
 */
using Microsoft.EntityFrameworkCore;

namespace VelteDor.Data.Services;

public record MasterStatsSummary(int TotalAccounts, int AccountsCreatedLast24h, int AccountsLoggedInLast24h,
    int PendingRegistrations, DateTime ComputedAtUtc);

/// <summary>The accounts database at a glance, for the master dashboard.</summary>
public class MasterStatsService
{
    private readonly IDbContextFactory<GameAuthDbContext> _dbFactory;
    private readonly MasterStatsCache _cache;

    public MasterStatsService(IDbContextFactory<GameAuthDbContext> dbFactory, MasterStatsCache cache)
    {
        _dbFactory = dbFactory;
        _cache = cache;
    }

    /// <summary>
    /// The lambda runs only on a cache miss, so ComputedAtUtc shows how old a cached summary is.
    /// </summary>
    public Task<MasterStatsSummary> GetSummaryAsync() => _cache.GetOrComputeAsync("summary", async () =>
    {
        await using var db = _dbFactory.CreateDbContext();
        var now = DateTime.UtcNow;
        // A null LastLoginAt compares false in the third count, so accounts that never logged in
        // are not counted there.
        var dayAgo = now.AddHours(-24);
        return new MasterStatsSummary(
            await db.Accounts.CountAsync(),
            await db.Accounts.CountAsync(a => a.CreatedAt >= dayAgo),
            await db.Accounts.CountAsync(a => a.LastLoginAt >= dayAgo),
            await db.PendingRegistrations.CountAsync(),
            now);
    });
}
