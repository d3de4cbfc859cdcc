using System.Net;
using System.Net.Http.Json;
using VelteDor.Data.Services;
using static VelteDor.Gateway.Tests.TestGateway;

namespace VelteDor.Gateway.Tests;

public class MasterStatsTests
{
    private record Summary(int TotalAccounts, int AccountsCreatedLast24h, int AccountsLoggedInLast24h, int PendingRegistrations);

    [Fact]
    public async Task SummaryCountsANewAccount()
    {
        var url = $"http://127.0.0.1:{await PortAsync()}/api/master-stats/summary";
        using var http = new HttpClient();
        var before = await http.GetFromJsonAsync<Summary>(url);
        await AccountTests.CreateAccountAsync();
        // Past the gateway's 5 s cache.
        await Task.Delay(TimeSpan.FromSeconds(5.2));
        var after = await http.GetFromJsonAsync<Summary>(url);

        Assert.True(after!.TotalAccounts > before!.TotalAccounts);
        Assert.True(after.AccountsCreatedLast24h > before.AccountsCreatedLast24h);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(url.Replace("summary", "other"))).StatusCode);
    }

    [Fact]
    public async Task ForeignOriginGets403()
    {
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{await PortAsync()}/api/master-stats/summary");
        request.Headers.Add("Origin", "http://evil.test");
        Assert.Equal(HttpStatusCode.Forbidden, (await http.SendAsync(request)).StatusCode);
    }

    [Fact]
    public async Task CacheReusesAValueUntilTheTtlHasPassed()
    {
        var cache = new MasterStatsCache(TimeSpan.FromMilliseconds(300));
        var computed = 0;
        Task<int> Compute() => Task.FromResult(++computed);

        Assert.Equal(1, await cache.GetOrComputeAsync("k", Compute));
        Assert.Equal(1, await cache.GetOrComputeAsync("k", Compute));
        await Task.Delay(400);
        Assert.Equal(2, await cache.GetOrComputeAsync("k", Compute));
    }
}
