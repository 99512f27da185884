using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace PQCvpn
{
    /// <summary>
    /// The VPN client certificate: a new key pair and signing request, signed by the service and
    /// stored under local app data beside a VPN config that points at the certificate files.
    /// </summary>
    public class VPNCertificateManager
    {
        public event EventHandler<string>? LogAdded;

        public string? ErrorMessage { get; private set; }

        private readonly PQCAPIClient apiClient = new PQCAPIClient();
        private readonly string certDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PQCvpn"
        );
        private DateTime? certExpiration;

        private string CertPath => Path.Combine(certDir, "vpn_client.crt");
        private string KeyPath => Path.Combine(certDir, "vpn_client.key");
        private string CAPath => Path.Combine(certDir, "vpn_ca.crt");
        private string ConfigPath => Path.Combine(certDir, "client.pqcvpn");

        // The built-in client config that ships beside the assemblies
        private string BuiltInConfigPath => Path.Combine(
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty,
            "Assets",
            "client.pqcvpn"
        );

        public VPNCertificateManager()
        {
            // Relays the API client's log lines so subscribers see them with this manager as
            // sender.
            apiClient.LogAdded += (s, msg) => LogAdded?.Invoke(this, msg);
        }

        private void AddLog(string message)
        {
            LogAdded?.Invoke(this, message);
        }

        public bool HasStoredCertificate => File.Exists(CertPath) && File.Exists(KeyPath);

        /// <summary>
        /// The expiry kept in memory comes first, because the saved one is written asynchronously;
        /// after a restart only the saved one is there.
        /// </summary>
        public bool IsCertificateValid
        {
            get
            {
                if (!HasStoredCertificate)
                    return false;
                var expiration = certExpiration ?? UsageHistoryManager.Shared.GetCertExpiration();
                return expiration.HasValue && DateTime.Now < expiration.Value;
            }
        }

        public string? GetValidConfigPath()
        {
            return IsCertificateValid && File.Exists(ConfigPath) ? ConfigPath : null;
        }

        public async Task<bool> GenerateAndSignCertificateAsync(string accessToken)
        {
            ErrorMessage = null;

            try
            {
                using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                var subject = new X500DistinguishedNameBuilder();
                subject.AddCommonName(DeviceInfo.DeviceName);
                var request = new CertificateRequest(subject.Build(), key, HashAlgorithmName.SHA256);

                AddLog($"Sign VPN CSR request: device={DeviceInfo.DeviceName}");

                var headers = new Dictionary<string, string>
                {
                    { "Authorization", $"Bearer {accessToken}" }
                };
                var response = await apiClient.PostAsync("/v1/sign-vpn-csr", new { csr = request.CreateSigningRequestPem() }, headers);

                var json = response.Json;
                if (response.IsSuccess && json != null && json.TryGetValue("status", out var status) && status?.ToString() == "SUCCESS")
                {
                    var certificate = json.TryGetValue("certificate", out var cert) ? cert?.ToString() : null;
                    var caCertificate = json.TryGetValue("ca_certificate", out var ca) ? ca?.ToString() : null;
                    if (string.IsNullOrEmpty(certificate) || string.IsNullOrEmpty(caCertificate))
                    {
                        ErrorMessage = "Invalid certificate response";
                        return false;
                    }

                    StoreCertificate(certificate, caCertificate, key.ExportPkcs8PrivateKeyPem());
                    AddLog($"VPN certificate stored. Expires at: {certExpiration:o}");
                    return true;
                }

                // An "error" field takes precedence over "message"; with neither, the HTTP status
                // is shown.
                if (json != null && json.TryGetValue("error", out var error) && error != null)
                {
                    ErrorMessage = error.ToString();
                }
                else if (json != null && json.TryGetValue("message", out var message) && message != null)
                {
                    ErrorMessage = message.ToString();
                }
                else
                {
                    ErrorMessage = $"Server error: HTTP {response.StatusCode}";
                }
                return false;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                AddLog("Sign VPN CSR error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes the certificate, key and CA, then the built-in config with the lines that point
        /// at them, and keeps the certificate's expiry.
        /// </summary>
        private void StoreCertificate(string certificate, string caCertificate, string privateKey)
        {
            Directory.CreateDirectory(certDir);
            File.WriteAllText(CertPath, certificate);
            File.WriteAllText(KeyPath, privateKey);
            File.WriteAllText(CAPath, caCertificate);
            File.WriteAllText(ConfigPath,
                File.ReadAllText(BuiltInConfigPath).TrimEnd() + "\n" +
                $"ca \"{CAPath}\"\ncert \"{CertPath}\"\nkey \"{KeyPath}\"\n");

            using var signed = X509Certificate2.CreateFromPem(certificate);
            certExpiration = signed.NotAfter;
            UsageHistoryManager.Shared.SaveCertExpiration(signed.NotAfter);
        }

        public void ClearStoredCertificate()
        {
            foreach (var path in new[] { CertPath, KeyPath, CAPath, ConfigPath })
            {
                try
                {
                    File.Delete(path);
                }
                catch { }
            }
            certExpiration = null;
            AddLog("Stored VPN certificate cleared");
        }
    }
}
