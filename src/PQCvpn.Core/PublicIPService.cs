using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace PQCvpn
{
    /// <summary>
    /// Asks a what-is-my-IP address (PQCVPN_PUBLIC_IP_URL, else a public one) for this machine's
    /// public address and reports it only through IPFetched; an empty string means the fetch
    /// failed.
    /// </summary>
    public class PublicIPService
    {
        private const string DefaultPublicIPUrl = "https://api.ipify.org";

        public event EventHandler<string>? IPFetched;

        public string PublicIP { get; private set; } = string.Empty;

        public async Task FetchPublicIPAsync(int timeoutMs)
        {
            var url = Environment.GetEnvironmentVariable("PQCVPN_PUBLIC_IP_URL") ?? DefaultPublicIPUrl;
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
                PublicIP = (await client.GetStringAsync(url)).Trim();
            }
            catch
            {
                PublicIP = string.Empty;
            }
            IPFetched?.Invoke(this, PublicIP);
        }
    }
}
