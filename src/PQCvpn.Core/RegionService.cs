/*
 * Fetches the VPN server list from "/v1/vpn/servers" through PQCAPIClient and turns the "regions"
 * JSON array into Region objects. FetchRegionsAsync never throws to its caller. A non-empty list
 * goes out through RegionsLoaded, and every other outcome goes out through ErrorOccurred as one
 * text message: an empty list, a bad body, an HTTP failure or an exception. Log lines from the API
 * client are re-raised through LogAdded with this service as the sender.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PQCvpn
{
    /// <summary>
    /// One VPN server region; the window shows Name and connects to Ipv4.
    /// </summary>
    public class Region
    {
        public string Name { get; set; } = string.Empty;
        public string Ipv4 { get; set; } = string.Empty;
    }

    public class RegionService
    {
        public event EventHandler<List<Region>>? RegionsLoaded;
        public event EventHandler<string>? ErrorOccurred;
        public event EventHandler<string>? LogAdded;

        private readonly PQCAPIClient apiClient = new PQCAPIClient();

        public RegionService()
        {
            // Subscribed once per service instance, so log lines from the owned client reach
            // whoever listens to LogAdded on this service.
            apiClient.LogAdded += (s, msg) => LogAdded?.Invoke(this, msg);
        }

        public async Task FetchRegionsAsync()
        {
            try
            {
                var response = await apiClient.GetAsync("/v1/vpn/servers");

                if (response.IsSuccess)
                {
                    if (response.Json != null && response.Json.TryGetValue("regions", out object regionsObj))
                    {
                        List<Region> regionList = new List<Region>();

                        // If "regions" is anything other than a JSON array, the list stays empty
                        // and the caller gets "No regions found in response" rather than "Invalid
                        // response format".
                        if (regionsObj is System.Text.Json.JsonElement jsonElement && jsonElement.ValueKind == System.Text.Json.JsonValueKind.Array)
                        {
                            foreach (var region in jsonElement.EnumerateArray())
                            {
                                string name = region.TryGetProperty("name", out System.Text.Json.JsonElement nameElem) ? nameElem.GetString() ?? string.Empty : string.Empty;
                                string ipv4 = region.TryGetProperty("ipv4", out System.Text.Json.JsonElement ipv4Elem) ? ipv4Elem.GetString() ?? string.Empty : string.Empty;
                                
                                // Entries with a missing, null or empty name or ipv4 are dropped
                                // without notice. A field that is present but is not a JSON string
                                // makes GetString throw, which ends in the catch below.
                                if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(ipv4))
                                {
                                    regionList.Add(new Region { Name = name, Ipv4 = ipv4 });
                                }
                            }
                        }

                        if (regionList.Count > 0)
                        {
                            RegionsLoaded?.Invoke(this, regionList);
                        }
                        else
                        {
                            ErrorOccurred?.Invoke(this, "No regions found in response");
                        }
                    }
                    else
                    {
                        ErrorOccurred?.Invoke(this, "Invalid response format");
                    }
                }
                else
                {
                    string errorMsg = $"Server error: HTTP {response.StatusCode}";
                    // The body's "error" value wins over "message". With neither, the message
                    // keeps the HTTP status code text built above.
                    if (response.Json != null && response.Json.TryGetValue("error", out object error) && error != null)
                    {
                        errorMsg = error.ToString() ?? errorMsg;
                    }
                    else if (response.Json != null && response.Json.TryGetValue("message", out object msg) && msg != null)
                    {
                        errorMsg = msg.ToString() ?? errorMsg;
                    }
                    ErrorOccurred?.Invoke(this, errorMsg);
                }
            }
            catch (Exception ex)
            {
                // Covers network failures, JSON access errors and anything else raised above, all
                // reported as one message rather than rethrown.
                ErrorOccurred?.Invoke(this, $"Failed to fetch servers: {ex.Message}");
            }
        }
    }
}
