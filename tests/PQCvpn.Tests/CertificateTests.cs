/*
 * Checks the certificate flow against a running StandInService. A logged-in token gets a CSR
 * signed, and the resulting config must begin with the bundled client.pqcvpn and name a
 * certificate that chains to the test CA. An expired certificate must give no config, and a bad
 * token must bring back the server's own error text.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace PQCvpn.Tests;

public class CertificateTests
{
    [Fact]
    public async Task SignedCertificateMakesAConfigUntilCleared()
    {
        using var service = new StandInService();
        var auth = await service.LoginAsync();
        var certManager = new VPNCertificateManager();

        Assert.True(await certManager.GenerateAndSignCertificateAsync((await auth.GetValidAccessTokenAsync())!), certManager.ErrorMessage);

        Assert.True(certManager.IsCertificateValid);
        var config = File.ReadAllText(certManager.GetValidConfigPath()!);
        Assert.StartsWith(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "client.pqcvpn")).TrimEnd(), config);
        // The config's multiline cert line holds the certificate file's path in quotes; group 1 of
        // the match is that path, whose file is read and parsed as PEM.
        using var certificate = X509Certificate2.CreateFromPem(File.ReadAllText(Regex.Match(config, "^cert \"(.*)\"$", RegexOptions.Multiline).Groups[1].Value));
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "pki", "ca.crt"))));
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        Assert.True(chain.Build(certificate));
        Assert.Equal($"CN={Environment.MachineName}", certificate.Subject);

        // At the next start only the saved expiry is there; it is saved asynchronously.
        await StandInService.Until(() => new VPNCertificateManager().IsCertificateValid);

        certManager.ClearStoredCertificate();
        Assert.False(certManager.HasStoredCertificate);
        Assert.Null(certManager.GetValidConfigPath());
    }

    [Fact]
    public async Task ExpiredCertificateGivesNoConfig()
    {
        // Signing for 0.00002 days gives about 1.7 seconds of validity (0.00002 × 86400 = 1.728),
        // so the 3 s delay below lets it lapse while the stored files remain.
        using var service = new StandInService("--cert-days", "0.00002");
        var auth = await service.LoginAsync();
        var certManager = new VPNCertificateManager();
        Assert.True(await certManager.GenerateAndSignCertificateAsync((await auth.GetValidAccessTokenAsync())!), certManager.ErrorMessage);

        await Task.Delay(3000);

        Assert.True(certManager.HasStoredCertificate);
        Assert.False(certManager.IsCertificateValid);
        Assert.Null(certManager.GetValidConfigPath());
    }

    [Fact]
    public async Task BadTokenGivesTheServiceError()
    {
        using var service = new StandInService();
        var certManager = new VPNCertificateManager();

        Assert.False(await certManager.GenerateAndSignCertificateAsync("not-a-token"));
        // The server answers 401 with error "Unauthorized", and the manager must pass that message
        // through unchanged.
        Assert.Equal("Unauthorized", certManager.ErrorMessage);
    }
}
