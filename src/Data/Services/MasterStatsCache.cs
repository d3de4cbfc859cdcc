using System.Collections.Concurrent;

namespace VelteDor.Data.Services;

/// <summary>
/// One value per key, reused until the ttl has passed, so a dashboard polled by many browsers
/// costs the database one query per ttl.
/// </summary>
public class MasterStatsCache
{
    private readonly TimeSpan _ttl;
    private readonly ConcurrentDictionary<string, (DateTime ComputedAt, object Value)> _entries = new();

    public MasterStatsCache(TimeSpan ttl)
    {
        _ttl = ttl;
    }

    public async Task<T> GetOrComputeAsync<T>(string key, Func<Task<T>> compute) where T : notnull
    {
        if (_entries.TryGetValue(key, out var entry) && DateTime.UtcNow - entry.ComputedAt < _ttl)
            return (T)entry.Value;

        var value = await compute();
        _entries[key] = (DateTime.UtcNow, value);
        return value;
    }
}
