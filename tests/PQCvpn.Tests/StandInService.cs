using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PQCvpn.Tests;

/// <summary>
/// Runs stubs/ApiServer from the test output for one test. Every instance of a run listens on the
/// same two ports, which the settings point the client at before any test starts, because
/// UsageTrackingManager.Shared keeps the client it was first built with.
/// </summary>
public sealed class StandInService : IDisposable
{
    public static readonly int HttpsPort = FreePort();
    public static readonly int HttpPort = FreePort();

    [ModuleInitializer]
    internal static void PointSettingsAtThisMachine()
    {
        Environment.SetEnvironmentVariable("PQCVPN_API_HOST", "127.0.0.1");
        Environment.SetEnvironmentVariable("PQCVPN_API_PORT", HttpsPort.ToString());
        Environment.SetEnvironmentVariable("PQCVPN_PUBLIC_IP_URL", $"http://127.0.0.1:{HttpPort}/ip");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("pqcvpn-data").FullName);
    }

    private readonly Process _process;
    public string Outbox { get; } = Directory.CreateTempSubdirectory("pqcvpn-outbox").FullName;

    public StandInService(params string[] options)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "ApiServer.dll"),
                     "--https-port", HttpsPort.ToString(), "--http-port", HttpPort.ToString(), "--outbox", Outbox }.Concat(options))
            start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        using var http = new HttpClient();
        for (var deadline = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(100))
        {
            try
            {
                http.GetStringAsync($"http://127.0.0.1:{HttpPort}/ip").GetAwaiter().GetResult();
                return;
            }
            catch (HttpRequestException) when (DateTime.UtcNow < deadline && !_process.HasExited) { }
        }
    }

    /// <summary>The passcode in the last mail the service "sent" to this address.</summary>
    public string MailedPasscode(string email) =>
        Regex.Match(File.ReadAllText(Path.Combine(Outbox, email + ".txt")), @"\d{6}").Value;

    /// <summary>Registers and verifies a new user as the window does, and returns its AuthManager.</summary>
    public async Task<AuthManager> LoginAsync(string email = "user@pqcvpn.test")
    {
        var auth = new AuthManager();
        Assert.True(await auth.SendPasscodeAsync(email, "Test User"), auth.ErrorMessage);
        Assert.True(await auth.VerifyPasscodeAsync(email, MailedPasscode(email), "Test User"), auth.ErrorMessage);
        return auth;
    }

    /// <summary>Waits up to 15 seconds for a condition that other threads make true.</summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(15); !condition(); await Task.Delay(100))
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException();
        }
    }

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
