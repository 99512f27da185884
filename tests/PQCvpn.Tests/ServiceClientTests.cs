/*
 * Exercises the client's API classes against a StandInService. The tests cover registration with
 * the mailed passcode, token refresh and logout on a refused refresh, region and chunked answers,
 * and a sync call made from a thread whose context never runs posted work. They also cover usage
 * limits and reports, and the public IP with and without a server. Options passed to the service
 * set token lifetime and daily limits, and the usage tests share UsageTrackingManager.Shared.
 */
namespace PQCvpn.Tests;

public class ServiceClientTests
{
    [Fact]
    public async Task RegisterAndVerifyTheMailedPasscode()
    {
        using var service = new StandInService();
        var auth = new AuthManager();

        Assert.True(await auth.SendPasscodeAsync("new@pqcvpn.test", "New User"), auth.ErrorMessage);
        Assert.False(string.IsNullOrEmpty(auth.RegistrationId));

        var passcode = service.MailedPasscode("new@pqcvpn.test");
        // Picks a six-digit code that always differs from the real one, so the failure cannot come
        // from a lucky match.
        var wrong = passcode == "000000" ? "000001" : "000000";
        Assert.False(await auth.VerifyPasscodeAsync("new@pqcvpn.test", wrong, "New User"));
        Assert.Equal("Invalid passcode", auth.ErrorMessage);

        Assert.True(await auth.VerifyPasscodeAsync("new@pqcvpn.test", passcode, "New User"), auth.ErrorMessage);
        Assert.True(auth.IsLoggedIn);
        Assert.Equal("New User", auth.CurrentUser?.Name);
    }

    [Fact]
    public async Task RegisterWithoutNameShowsTheServiceError()
    {
        using var service = new StandInService();
        var auth = new AuthManager();

        // The server rejects an empty name with 400 and this message, which must reach
        // ErrorMessage word for word.
        Assert.False(await auth.SendPasscodeAsync("new@pqcvpn.test", ""));
        Assert.Equal("email and name are required", auth.ErrorMessage);
    }

    [Fact]
    public async Task ShortLivedTokenIsRefreshedBeforeUse()
    {
        // Tokens count as expired five minutes early, so a one-minute token is refreshed at once.
        using var service = new StandInService("--token-lifetime", "60");
        var auth = await service.LoginAsync();

        var first = await auth.GetValidAccessTokenAsync();
        var second = await auth.GetValidAccessTokenAsync();

        Assert.False(string.IsNullOrEmpty(first));
        Assert.NotEqual(first, second);
        var (success, error) = await UsageTrackingManager.Shared.FetchCurrentUsageAsync(second!);
        Assert.True(success, error);
        // Each refresh overwrites the session's access token on the server, so the first token no
        // longer matches any session and is refused.
        Assert.False((await UsageTrackingManager.Shared.FetchCurrentUsageAsync(first!)).Success);
    }

    [Fact]
    public async Task FractionalTokenLifetimeIsKeptAfterRefresh()
    {
        // The server returns expires_in as 1.5; that lifetime lies well inside the five-minute
        // early-expiry margin, so the refreshed token must still count as invalid.
        using var service = new StandInService("--token-lifetime", "1.5");
        var auth = await service.LoginAsync();

        var first = await auth.GetValidAccessTokenAsync();
        var second = await auth.GetValidAccessTokenAsync();

        Assert.False(auth.IsTokenValid);
        Assert.NotEqual(first, second);
    }

    [Fact]
    public async Task RefusedRefreshLogsOut()
    {
        AuthManager auth;
        // The 60 s lifetime makes the next GetValidAccessTokenAsync try a refresh instead of
        // reusing the token.
        using (var service = new StandInService("--token-lifetime", "60"))
        {
            auth = await service.LoginAsync();
        }
        var loginStates = new List<bool>();
        auth.LoginStateChanged += (_, loggedIn) => loginStates.Add(loggedIn);

        // A new service instance knows no refresh token.
        using var restarted = new StandInService();
        Assert.Null(await auth.GetValidAccessTokenAsync());
        Assert.False(auth.IsLoggedIn);
        // Exactly one false event: the refused refresh logs out once.
        Assert.Equal(new[] { false }, loginStates);
        Assert.Equal("Session expired. Please login again.", auth.ErrorMessage);
    }

    [Fact]
    public async Task RegionsAreLoaded()
    {
        using var service = new StandInService();
        var regionService = new RegionService();
        List<Region>? loaded = null;
        string? error = null;
        regionService.RegionsLoaded += (_, regions) => loaded = regions;
        regionService.ErrorOccurred += (_, message) => error = message;

        await regionService.FetchRegionsAsync();

        Assert.Null(error);
        // The expected address and count of two follow the regions.json that the server sends
        // unchanged.
        Assert.Equal("127.0.0.1", loaded![0].Ipv4);
        Assert.Equal(2, loaded.Count);
    }

    [Fact]
    public async Task ChunkedAnswerIsDecodedWhole()
    {
        using var service = new StandInService();

        // The server writes this list with no Content-Length, so this checks the client's decoding
        // of a chunked body against the file, byte for byte.
        var response = await new PQCAPIClient().GetAsync("/v1/vpn/servers");

        Assert.Equal(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "regions.json")), response.Body);
    }

    [Fact]
    public void SyncCallFromTheUIThreadReturns()
    {
        using var service = new StandInService();
        APIResponse? response = null;
        var uiThread = new Thread(() =>
        {
            // Installs a context that drops everything posted to it, as a blocked UI thread would;
            // if HealthCheck's work resumed on the captured context, it would never finish and
            // Join would time out.
            SynchronizationContext.SetSynchronizationContext(new BlockedUIContext());
            response = new PQCAPIClient().HealthCheck();
        }) { IsBackground = true };

        uiThread.Start();

        // A false Join after 30 s means the sync call hung.
        Assert.True(uiThread.Join(TimeSpan.FromSeconds(30)));
        Assert.Equal(200, response?.StatusCode);
    }

    /// <summary>A UI thread's context while the thread waits in a sync call: what is posted to it never runs.</summary>
    private sealed class BlockedUIContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object? state) { }
    }

    [Fact]
    public async Task RegionErrorWhenServiceUnreachable()
    {
        // No StandInService runs here, so the request cannot connect and the error path is taken.
        var regionService = new RegionService();
        string? error = null;
        regionService.ErrorOccurred += (_, message) => error = message;

        await regionService.FetchRegionsAsync();

        Assert.StartsWith("Failed to fetch servers:", error);
    }

    [Fact]
    public async Task UsageAndPlanAreFetchedAndReportsCounted()
    {
        using var service = new StandInService("--bytes-limit", "100000", "--time-limit", "3600");
        var auth = await service.LoginAsync();
        var token = (await auth.GetValidAccessTokenAsync())!;
        var usage = UsageTrackingManager.Shared;

        Assert.True((await usage.FetchUsageLimitsAsync(token)).Success);
        Assert.Equal("Free", usage.PlanName);
        Assert.Equal(100000, usage.BytesLimit);
        Assert.True((await usage.FetchCurrentUsageAsync(token)).Success);
        // No reports exist yet, so remaining equals the whole 100000 limit.
        Assert.Equal(100000, usage.BytesRemaining);

        usage.StartSession(token);
        // 1000 in + 500 out = 1500 bytes, which ending the session reports, so remaining becomes
        // 100000 − 1500 = 98500.
        usage.UpdateSessionBytes(1000, 500);
        await usage.EndSessionAsync(token);

        Assert.Equal(100000 - 1500, usage.BytesRemaining);
        Assert.False(usage.IsSessionActive);
        // Plan info is saved asynchronously, so the test waits for it before comparing the tuple
        // of name, tier, premium flag, byte limit and time limit.
        await StandInService.Until(() => UsageHistoryManager.Shared.LoadPlanInfo() != null);
        Assert.Equal(("Free", "free", false, 100000L, 3600L), UsageHistoryManager.Shared.LoadPlanInfo());
    }

    [Fact]
    public async Task TimeCountedByTheServiceIsNotSubtractedAgain()
    {
        using var service = new StandInService("--time-limit", "600");
        var auth = await service.LoginAsync();
        var token = (await auth.GetValidAccessTokenAsync())!;
        var usage = UsageTrackingManager.Shared;
        Assert.True((await usage.FetchCurrentUsageAsync(token)).Success);
        usage.StartSession(token);
        // Waiting for at least 3 s of session time makes the report carry a non-zero time_seconds.
        await StandInService.Until(() => usage.SessionTimeSeconds >= 3);

        // The periodic report's own calls, without waiting for its 60 s timer.
        Assert.True((await usage.ReportUsageAsync(token)).Success);
        Assert.True((await usage.FetchCurrentUsageAsync(token)).Success);
        var remaining = usage.TimeRemainingSeconds;
        var shown = usage.FormattedTimeRemaining;
        await usage.EndSessionAsync(token);

        Assert.True(remaining < 600);
        // A clock tick may fall between reading remaining and the formatted text, so either value
        // is accepted, written as minutes and seconds.
        Assert.Contains(shown, new[] { remaining, remaining - 1 }.Select(r => $"{r / 60}m {r % 60}s"));
    }

    [Fact]
    public async Task UsageCallsWithoutLiveTokenFail()
    {
        using var service = new StandInService();

        // An unknown token matches no live session on the server, which answers 401 Unauthorized.
        var (success, error) = await UsageTrackingManager.Shared.FetchCurrentUsageAsync("not-a-token");

        Assert.False(success);
        Assert.Equal("Unauthorized", error);
    }

    [Fact]
    public async Task PublicIPIsFetched()
    {
        var publicIP = new PublicIPService();
        var fetched = new List<string>();
        publicIP.IPFetched += (_, ip) => fetched.Add(ip);

        using (new StandInService())
        {
            await publicIP.FetchPublicIPAsync(3000);
        }
        await publicIP.FetchPublicIPAsync(3000);

        Assert.Equal(new[] { "127.0.0.1", "" }, fetched);
        Assert.Equal("", publicIP.PublicIP);
    }
}
