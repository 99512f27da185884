/*
 * Drives the VPN manager against a StandInService through connect, traffic, the daily limit and
 * disconnect. ConnectAsync logs in, fetches usage, gets a signed config and connects, as the
 * window does. The tests then watch the manager's stats, the shared usage tracker and the shared
 * history. Because the tracker and history are process-wide Shared instances, tests clear history
 * records and reset OnDisconnectRequired so that later tests see no leftovers.
 */
namespace PQCvpn.Tests;

public class ConnectionTests
{
    private readonly UsageTrackingManager usage = UsageTrackingManager.Shared;
    private readonly UsageHistoryManager history = UsageHistoryManager.Shared;
    private readonly PQCVPNManager vpnManager = new PQCVPNManager();
    private readonly List<string> statuses = new List<string>();

    public ConnectionTests()
    {
        vpnManager.StatusChanged += (_, status) => statuses.Add(status);
    }

    /// <summary>Logs in, fetches usage and a certificate, and connects, as the window does.</summary>
    private async Task ConnectAsync(StandInService service)
    {
        var auth = await service.LoginAsync();
        // Set before connecting so the manager can fetch a token by itself later; the disconnect
        // test reads it back to query usage.
        vpnManager.GetAccessToken = async () => await auth.GetValidAccessTokenAsync();
        var token = (await auth.GetValidAccessTokenAsync())!;
        Assert.True((await usage.FetchCurrentUsageAsync(token)).Success);
        var certManager = new VPNCertificateManager();
        Assert.True(await certManager.GenerateAndSignCertificateAsync(token), certManager.ErrorMessage);
        vpnManager.ConfigPath = certManager.GetValidConfigPath();

        vpnManager.Connect("127.0.0.1");

        await StandInService.Until(() => vpnManager.IsConnected && usage.IsSessionActive);
        // Exactly these two statuses in order means nothing else was raised between Connect and
        // the connected state.
        Assert.Equal(new[] { "Connecting...", "Connected" }, statuses);
    }

    /// <summary>Traffic on the loopback adapter, which the stand-in daemon uses as its tunnel.</summary>
    private static async Task LoopbackTraffic()
    {
        using var http = new HttpClient();
        // Any loopback request counts; /ip on the plain HTTP port is used because it needs no
        // client certificate.
        await http.GetStringAsync($"http://127.0.0.1:{StandInService.HttpPort}/ip");
    }

    [Fact]
    public async Task ConnectCountsAndDisconnectRecordsTheSession()
    {
        using var service = new StandInService();
        history.ClearAllRecords();
        var stateChanges = new List<bool>();
        vpnManager.ConnectionStateChanged += (_, connected) => stateChanges.Add(connected);
        await ConnectAsync(service);

        // Each evaluation of the condition sends one more request, so traffic keeps flowing until
        // both the manager's packet counter and the tracker's session bytes have moved.
        await StandInService.Until(() => { LoopbackTraffic().Wait(); return vpnManager.Stats.PacketsIn > 0 && usage.SessionBytesIn > 0; });
        Assert.True(vpnManager.Stats.BytesIn > 0);
        // ResetStats must clear only the manager's own counters; the tracker's session bytes have
        // to survive it.
        vpnManager.ResetStats();
        Assert.Equal(0, vpnManager.Stats.BytesIn);
        Assert.True(usage.SessionBytesIn > 0);

        vpnManager.Disconnect();

        Assert.Equal("Disconnected", vpnManager.Status);
        Assert.Equal(new[] { true, false }, stateChanges);
        await StandInService.Until(() => history.Records.Count == 1 && !usage.IsSessionActive);
        var record = history.Records[0];
        Assert.True(record.TotalBytes > 0 && record.DurationSeconds > 0);
        // The CSV row must end with duration, bytes in, bytes out and total bytes in that order,
        // then a newline.
        Assert.Contains($",{record.DurationSeconds},{record.BytesIn},{record.BytesOut},{record.TotalBytes}\n", history.ExportToCSV());
        var token = (await vpnManager.GetAccessToken!())!;
        Assert.True((await usage.FetchCurrentUsageAsync(token)).Success);
        // Usage fetched fresh from the server must now count this session's bytes as used.
        Assert.True(usage.BytesRemaining < usage.BytesLimit);

        history.ClearAllRecords();
        Assert.Empty(history.Records);
    }

    [Fact]
    public async Task DailyByteLimitEndsTheConnection()
    {
        // With a 2000-byte daily limit, a few /ip requests exceed it, and the tracker must then
        // call OnDisconnectRequired, which here is the manager's Disconnect.
        using var service = new StandInService("--bytes-limit", "2000");
        usage.OnDisconnectRequired = vpnManager.Disconnect;
        try
        {
            await ConnectAsync(service);

            await StandInService.Until(() => { if (vpnManager.IsConnected) LoopbackTraffic().Wait(); return !usage.IsSessionActive; });

            Assert.Equal("Disconnected", vpnManager.Status);
            Assert.True(usage.LimitExceeded);
            Assert.Equal("bytes", usage.ExceededType);
        }
        finally
        {
            // Cleared because the tracker is shared with every other test.
            usage.OnDisconnectRequired = null;
        }
    }

    [Fact]
    public async Task MissingConfigEndsInError()
    {
        vpnManager.ConfigPath = Path.Combine(AppContext.BaseDirectory, "missing.pqcvpn");
        vpnManager.Connect(null);
        // A config file that does not exist must set Error before Connect returns.
        Assert.Equal("Error", vpnManager.Status);

        // The built-in config names no certificate, so the daemon refuses it.
        vpnManager.ConfigPath = Path.Combine(AppContext.BaseDirectory, "Assets", "client.pqcvpn");
        vpnManager.Connect(null);
        await StandInService.Until(() => vpnManager.Status == "Error" && statuses.Count == 4);
        Assert.False(vpnManager.IsConnected);
    }

    [Fact]
    public async Task TotalUsageJustUnderOneMegabyteStaysInKilobytes()
    {
        history.ClearAllRecords();
        history.StartSession();
        await Task.Delay(1100);
        // 1048575 bytes is one byte under 1 MiB: 1048575 / 1024 = 1023.999..., which must show as
        // 1023.99 KB rather than be rounded up to 1024.00 KB or shown in megabytes.
        history.EndSession(1048575, 0);

        await StandInService.Until(() => history.Records.Count == 1);
        Assert.Equal("1023.99 KB", history.FormattedTotalUsage);
        history.ClearAllRecords();
    }
}
