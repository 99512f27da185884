using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Text.Json;

namespace PQCvpn
{
    /// <summary>
    /// HTTP method written into the request line
    /// </summary>
    public enum HttpMethod
    {
        GET,
        POST,
        PUT,
        DELETE,
        PATCH
    }

    /// <summary>
    /// Quantum-Safe API Response
    /// </summary>
    public class APIResponse
    {
        public int StatusCode { get; set; }
        public Dictionary<string, string> Headers { get; set; } = new();
        public string Body { get; set; } = string.Empty;
        
        /// <summary>
        /// Get parsed JSON response
        /// </summary>
        public Dictionary<string, object>? Json
        {
            get
            {
                try
                {
                    // Returns null when the body is not a JSON object; nested values come back as
                    // JsonElement, not CLR types.
                    return JsonSerializer.Deserialize<Dictionary<string, object>>(Body);
                }
                catch
                {
                    return null;
                }
            }
        }
        
        /// <summary>
        /// Decode JSON response to type
        /// </summary>
        public T? Decode<T>() where T : class
        {
            try
            {
                // Property names match regardless of case, so camelCase JSON binds to PascalCase
                // properties; any failure gives null.
                return JsonSerializer.Deserialize<T>(Body, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
            }
            catch
            {
                return null;
            }
        }
        
        /// <summary>
        /// Check if request was successful
        /// </summary>
        public bool IsSuccess => StatusCode >= 200 && StatusCode < 300;
    }
    
    /// <summary>
    /// Quantum-Safe API Configuration
    /// </summary>
    public class APIConfig
    {
        /// <summary>
        /// These defaults are used when the client is built without a config; the three file names
        /// must match those accepted by GetPKIFilePath. PQCVPN_API_HOST and PQCVPN_API_PORT point
        /// Host and Port elsewhere.
        /// </summary>
        public string Host { get; set; } = Environment.GetEnvironmentVariable("PQCVPN_API_HOST") ?? "vpn-api.example";
        public string Port { get; set; } = Environment.GetEnvironmentVariable("PQCVPN_API_PORT") ?? "443";
        public string ClientCert { get; set; } = "restgw_client_full_chain.crt";
        public string ClientKey { get; set; } = "restgw_client.key";
        public string CaChain { get; set; } = "restgw-ca-chain.crt";
        
        /// <summary>
        /// Create default configuration
        /// </summary>
        public static APIConfig Default => new APIConfig();
    }
    
    /// <summary>
    /// Quantum-Safe API Client
    /// 
    /// A fully generic HTTP client for making requests to the Quantum-Safe API.
    /// Uses mutual TLS authentication with client certificates via OpenSSL.
    /// </summary>
    public class PQCAPIClient
    {
        // API name mappings
        private static readonly Dictionary<string, string> ApiNameMap = new()
        {
            { "/v1/health", "Health" },
            { "/v1/register", "Register" },
            { "/v1/verify-passcode", "Verify Passcode" },
            { "/v1/oauth/token", "Token Refresh" },
            { "/v1/sign-vpn-csr", "Sign VPN CSR" },
            { "/v1/vpn/servers", "VPN Servers" },
            { "/v1/users", "Users" },
            { "/v1/devices", "Devices" },
            { "/v1/usage/current", "Usage Current" },
            { "/v1/usage/report", "Usage Report" },
            { "/v1/usage/limits", "Usage Limits" }
        };
        
        private string GetAPIName(string path)
        {
            // An exact match is tried first; the prefix loop then gives names to parameterized
            // paths, e.g. "/v1/users/42" becomes "Users".
            if (ApiNameMap.TryGetValue(path, out var name))
            {
                return name;
            }
            
            // Handle parameterized paths
            foreach (var kvp in ApiNameMap)
            {
                if (path.StartsWith(kvp.Key))
                {
                    return kvp.Value;
                }
            }
            
            // Convert path to readable name
            var components = path.Split('/');
            if (components.Length > 0)
            {
                var lastComponent = components[components.Length - 1];
                return System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(
                    lastComponent.Replace("-", " ").Replace("_", " ")
                );
            }
            
            return "Unknown";
        }
        
        // Get PQCVPN directory
        private string PQCVPNDir => Path.Combine(
            Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? string.Empty,
            "pqcvpn"
        );
        
        // Get OpenSSL path from PQCVPN directory
        private string OpenSSLPath => Path.Combine(PQCVPNDir, "bin", "openssl.exe");
        
        private readonly APIConfig _config;
        
        // Observable properties
        public bool IsLoading { get; private set; }
        public string? LastError { get; private set; }
        
        // Events for logger integration
        public event EventHandler<string>? LogAdded;
        public event EventHandler<bool>? LoadingChanged;
        public event EventHandler<string?>? ErrorChanged;
        
        /// <summary>
        /// Pretty print JSON for logging
        /// </summary>
        private string PrettyPrintJson(string? jsonString)
        {
            try
            {
                var jsonDoc = JsonDocument.Parse(jsonString);
                return JsonSerializer.Serialize(jsonDoc, new JsonSerializerOptions { WriteIndented = true });
            }
            catch
            {
                // Non-JSON input is returned unchanged; a null input also ends up here, because
                // parsing it throws.
                return jsonString!;
            }
        }
        
        /// <summary>
        /// Initialize the Quantum-Safe client
        /// </summary>
        public PQCAPIClient(APIConfig? config = null)
        {
            // A missing config falls back to a fresh default instance.
            _config = config ?? APIConfig.Default;
        }
        
        /// <summary>
        /// Make a generic API call with automatic logging
        /// </summary>
        public async Task<APIResponse> CallAsync(HttpMethod method, string path, object? body = null, Dictionary<string, string>? headers = null)
        {
            // The name is used only for log lines and does not affect the request.
            var apiName = GetAPIName(path);
            
            // State is reset and announced before any work starts, so listeners always see
            // loading=true and a cleared error before the result.
            IsLoading = true;
            LastError = null;
            LoadingChanged?.Invoke(this, true);
            ErrorChanged?.Invoke(this, null);
            
            AddLog("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
            AddLog($"{apiName} API Request");
            
            try
            {
                // Serialize body if provided
                string? bodyString = null;
                if (body != null)
                {
                    bodyString = SerializeBody(body);
                }
                
                // Make the request
                var response = await Task.Run(() => PerformRequest(method, path, bodyString, headers));
                
                // Log the response with API name
                if (response.IsSuccess)
                {
                    AddLog($"{apiName} API Response: {response.StatusCode}");
                }
                else
                {
                    AddLog($"{apiName} API Response: {response.StatusCode}");
                    // Pretty print error response
                    AddLog($"   Error Response:");
                    // If the error body is not JSON, it is logged as is; each line is indented for
                    // the log.
                    var prettyJson = PrettyPrintJson(response.Body);
                    foreach (var line in prettyJson.Split('\n'))
                    {
                        AddLog($"   {line}");
                    }
                }
                
                AddLog("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
                
                IsLoading = false;
                LoadingChanged?.Invoke(this, false);
                
                return response;
            }
            catch (Exception ex)
            {
                AddLog($"{apiName} API Response: Error");
                AddLog($"   {ex.Message}");
                AddLog("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
                
                IsLoading = false;
                LastError = ex.Message;
                LoadingChanged?.Invoke(this, false);
                ErrorChanged?.Invoke(this, ex.Message);
                
                // The exception is rethrown after the state is reset, so callers must still handle
                // it.
                throw;
            }
        }
        
        /// <summary>
        /// Make a generic API call with automatic logging (sync version for WPF button handlers)
        /// </summary>
        public APIResponse Call(HttpMethod method, string path, object? body = null, Dictionary<string, string>? headers = null)
        {
            // This blocks until the async call finishes. The call runs on the thread pool, so its
            // awaits never wait for the caller's blocked (UI) thread.
            return Task.Run(() => CallAsync(method, path, body, headers)).GetAwaiter().GetResult();
        }
        
        // HTTP Method Helpers (Generic)
        
        /// <summary>
        /// Generic GET request
        /// </summary>
        public Task<APIResponse> GetAsync(string path, Dictionary<string, string>? headers = null)
        {
            return CallAsync(HttpMethod.GET, path, null, headers);
        }
        
        /// <summary>
        /// Generic POST request
        /// </summary>
        public Task<APIResponse> PostAsync(string path, object? body = null, Dictionary<string, string>? headers = null)
        {
            return CallAsync(HttpMethod.POST, path, body, headers);
        }
        
        /// <summary>
        /// Generic PUT request
        /// </summary>
        public Task<APIResponse> PutAsync(string path, object? body = null, Dictionary<string, string>? headers = null)
        {
            return CallAsync(HttpMethod.PUT, path, body, headers);
        }
        
        /// <summary>
        /// Generic DELETE request
        /// </summary>
        public Task<APIResponse> DeleteAsync(string path, Dictionary<string, string>? headers = null)
        {
            return CallAsync(HttpMethod.DELETE, path, null, headers);
        }
        
        /// <summary>
        /// Generic PATCH request
        /// </summary>
        public Task<APIResponse> PatchAsync(string path, object? body = null, Dictionary<string, string>? headers = null)
        {
            return CallAsync(HttpMethod.PATCH, path, body, headers);
        }
        
        // Synchronous versions for WPF button handlers
        public APIResponse Get(string path, Dictionary<string, string>? headers = null) => Call(HttpMethod.GET, path, null, headers);
        public APIResponse Post(string path, object? body = null, Dictionary<string, string>? headers = null) => Call(HttpMethod.POST, path, body, headers);
        public APIResponse Put(string path, object? body = null, Dictionary<string, string>? headers = null) => Call(HttpMethod.PUT, path, body, headers);
        public APIResponse Delete(string path, Dictionary<string, string>? headers = null) => Call(HttpMethod.DELETE, path, null, headers);
        public APIResponse Patch(string path, object? body = null, Dictionary<string, string>? headers = null) => Call(HttpMethod.PATCH, path, body, headers);
        
        /// <summary>
        /// Health check endpoint
        /// </summary>
        public Task<APIResponse> HealthCheckAsync()
        {
            return GetAsync("/v1/health");
        }
        
        /// <summary>
        /// Health check (sync version)
        /// </summary>
        public APIResponse HealthCheck() => Get("/v1/health");
        
        // Private Helpers
        
        /// <summary>
        /// Serialize body to JSON string
        /// </summary>
        private string SerializeBody(object body)
        {
            // If it's already a string, return as is
            if (body is string str)
            {
                return str;
            }
            
            // Serialize to JSON
            var options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
            return JsonSerializer.Serialize(body, options);
        }
        
        /// <summary>
        /// Perform the actual HTTP request using OpenSSL
        /// </summary>
        private APIResponse PerformRequest(
            HttpMethod method,
            string path,
            string? body,
            Dictionary<string, string>? headers)
        {
            // Verify OpenSSL exists
            if (!File.Exists(OpenSSLPath))
            {
                throw new FileNotFoundException($"PQC OpenSSL not found at: {OpenSSLPath}");
            }
            
            // Get certificate files from embedded resources
            var certPath = GetPKIFilePath(_config.ClientCert);
            var keyPath = GetPKIFilePath(_config.ClientKey);
            var caPath = GetPKIFilePath(_config.CaChain);
            
            if (!File.Exists(certPath) || !File.Exists(keyPath) || !File.Exists(caPath))
            {
                throw new FileNotFoundException($"PKI certificate files not found");
            }
            
            // Build HTTP request
            var httpRequest = new StringBuilder();
            httpRequest.Append($"{method} {path} HTTP/1.1\r\n");
            httpRequest.Append($"Host: {_config.Host}\r\n");
            httpRequest.Append("Connection: close\r\n");
            httpRequest.Append($"User-Agent: {DeviceInfo.UserAgent}\r\n");
            httpRequest.Append("Accept: application/json\r\n");
            
            // Add custom headers
            if (headers != null)
            {
                foreach (var header in headers)
                {
                    // Custom headers are added after the fixed ones and are not checked, so a
                    // duplicate name is sent twice.
                    httpRequest.Append($"{header.Key}: {header.Value}\r\n");
                }
            }
            
            // Add body
            if (!string.IsNullOrEmpty(body))
            {
                var bodyBytes = Encoding.UTF8.GetBytes(body);
                httpRequest.Append($"Content-Type: application/json\r\n");
                httpRequest.Append($"Content-Length: {bodyBytes.Length}\r\n");
                httpRequest.Append("\r\n");
                httpRequest.Append(body);
            }
            else
            {
                // The blank line ends the header block; it is required even without a body.
                httpRequest.Append("\r\n");
            }
            
            // Write request to temp file
            var tempFile = Path.Combine(Path.GetTempPath(), $"pqc_request_{Guid.NewGuid()}.txt");
            // The request text is round-tripped through a uniquely named temp file that is always
            // deleted in the finally block, even when the process fails.
            File.WriteAllText(tempFile, httpRequest.ToString());
            
            try
            {
                // Execute OpenSSL s_client
                var pqcvpnBinDir = Path.Combine(PQCVPNDir, "bin");
                // A literal IP address is checked with -verify_ip and a name with
                // -verify_hostname; with -verify_return_error, a mismatch or an untrusted chain
                // fails the handshake instead of only being reported.
                var hostCheckOption = System.Net.IPAddress.TryParse(_config.Host, out _) ? "-verify_ip" : "-verify_hostname";
                var startInfo = new ProcessStartInfo
                {
                    FileName = OpenSSLPath,
                    Arguments = $"s_client -connect {_config.Host}:{_config.Port} -cert \"{certPath}\" -key \"{keyPath}\" -CAfile \"{caPath}\" -verify_return_error {hostCheckOption} {_config.Host} -quiet",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    // The body's Content-Length counts UTF-8 bytes, so both ends of the exchange
                    // are UTF-8 rather than the console's code page.
                    StandardInputEncoding = new UTF8Encoding(false),
                    StandardOutputEncoding = new UTF8Encoding(false),
                    WorkingDirectory = pqcvpnBinDir
                };
                
                // Set environment variables for OpenSSL
                startInfo.EnvironmentVariables["OPENSSL_CONF"] = Path.Combine(PQCVPNDir, "ssl", "openssl.cnf");
                startInfo.EnvironmentVariables["OPENSSL_MODULES"] = Path.Combine(PQCVPNDir, "lib", "ossl-modules");
                
                // Add PQC OpenSSL to PATH
                var currentPath = startInfo.EnvironmentVariables["PATH"] ?? string.Empty;
                // The bundled bin folder goes first on PATH so its libraries are found before any
                // others on the machine.
                startInfo.EnvironmentVariables["PATH"] = pqcvpnBinDir + ";" + currentPath;
                
                using var process = new Process { StartInfo = startInfo };
                process.Start();
                
                // Write request to stdin
                var requestContent = File.ReadAllText(tempFile);
                // The request is written in one piece, then stdin is closed to signal end of
                // input; with "Connection: close" the server ends the connection after responding,
                // so stdout reaches end of stream.
                process.StandardInput.Write(requestContent);
                process.StandardInput.Close();
                
                // Read response
                var output = process.StandardOutput.ReadToEnd();
                var errorOutput = process.StandardError.ReadToEnd();
                
                // Both streams have already been read to the end here, so the process is normally
                // exiting; the 10000 ms wait only bounds how long its exit is awaited, and the
                // exit code is never checked.
                process.WaitForExit(10000); // 10 second timeout
                
                // Parse HTTP response
                return ParseHTTPResponse(output, errorOutput);
            }
            finally
            {
                // Clean up temp file
                try
                {
                    File.Delete(tempFile);
                }
                catch { }
            }
        }
        
        /// <summary>
        /// Parse HTTP response from OpenSSL output
        /// </summary>
        private APIResponse ParseHTTPResponse(string output, string errorOutput)
        {
            // Find HTTP response in output
            var httpStart = output.IndexOf("HTTP/1.1 ");
            if (httpStart < 0)
            {
                httpStart = output.IndexOf("HTTP/1.0 ");
            }
            
            if (httpStart < 0)
            {
                // No HTTP response found
                if (errorOutput.Contains("error", StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception($"Connection failed: {errorOutput}");
                }
                throw new Exception("No HTTP response found in output");
            }
            
            // Extract HTTP response
            var httpResponse = output.Substring(httpStart);
            // Headers and body are split only at the first blank line, so a body that itself
            // contains a blank line stays whole.
            var parts = httpResponse.Split(new[] { "\r\n\r\n" }, 2, StringSplitOptions.None);
            var headerSection = parts.Length > 0 ? parts[0] : "";
            var bodySection = parts.Length > 1 ? parts[1] : "";
            
            var headerLines = headerSection.Split(new[] { "\r\n" }, StringSplitOptions.None);
            if (headerLines.Length == 0)
            {
                throw new Exception("No status line in response");
            }
            
            // Parse status line
            var statusLine = headerLines[0];
            var statusParts = statusLine.Split(' ');
            // Only the second token of the status line is parsed, so the reason phrase may be
            // absent or contain spaces; "HTTP/1.1 404 Not Found" gives 404.
            if (statusParts.Length < 2 || !int.TryParse(statusParts[1], out int statusCode))
            {
                throw new Exception($"Invalid status line: {statusLine}");
            }
            
            // Parse headers (case-insensitive)
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < headerLines.Length; i++)
            {
                var colonIndex = headerLines[i].IndexOf(':');
                // Lines without a colon, or starting with one, are skipped instead of causing a
                // failure.
                if (colonIndex > 0)
                {
                    var key = headerLines[i].Substring(0, colonIndex).Trim();
                    var value = headerLines[i].Substring(colonIndex + 1).Trim();
                    headers[key] = value;
                }
            }
            
            // Parse body (handle chunked encoding)
            if (headers.TryGetValue("Transfer-Encoding", out var transferEncoding) && 
                transferEncoding.Equals("chunked", StringComparison.OrdinalIgnoreCase))
            {
                bodySection = DecodeChunkedBody(bodySection);
            }
            
            return new APIResponse
            {
                StatusCode = statusCode,
                Headers = headers,
                Body = bodySection
            };
        }
        
        /// <summary>
        /// Decode chunked transfer encoding body
        /// </summary>
        private string DecodeChunkedBody(string body)
        {
            // Each chunk is a line with its size in hex (any ";extension" after it is ignored),
            // that many bytes of data and a line break; a size of zero ends the body. Sizes count
            // bytes, so the chunks are read from the body's UTF-8 bytes.
            var bytes = Encoding.UTF8.GetBytes(body);
            var decodedBody = new List<byte>();
            var position = 0;
            while (position < bytes.Length)
            {
                var lineEnd = Array.IndexOf(bytes, (byte)'\n', position);
                if (lineEnd < 0)
                {
                    break;
                }
                
                var sizeText = Encoding.ASCII.GetString(bytes, position, lineEnd - position).Split(';')[0].Trim();
                if (!int.TryParse(sizeText, System.Globalization.NumberStyles.HexNumber, null, out var size) || size == 0)
                {
                    break;
                }
                
                position = lineEnd + 1;
                decodedBody.AddRange(bytes.Skip(position).Take(size));
                position += size + 2;
            }
            
            return Encoding.UTF8.GetString(decodedBody.ToArray());
        }
        
        /// <summary>
        /// Get file path for PKI file (from embedded resources)
        /// </summary>
        private string GetPKIFilePath(string filename)
        {
            // Only these three file names are recognized, and each maps to a path supplied by
            // EmbeddedCertificates; a null path or any other name throws FileNotFoundException.
            return filename switch
            {
                "restgw_client_full_chain.crt" => EmbeddedCertificates.GetClientCertPath() ?? throw new FileNotFoundException("Failed to create client cert temp file"),
                "restgw_client.key" => EmbeddedCertificates.GetClientKeyPath() ?? throw new FileNotFoundException("Failed to create client key temp file"),
                "restgw-ca-chain.crt" => EmbeddedCertificates.GetCAChainPath() ?? throw new FileNotFoundException("Failed to create CA chain temp file"),
                _ => throw new FileNotFoundException($"Unknown PKI file: {filename}")
            };
        }
        
        /// <summary>
        /// Add log message (fires LogAdded event)
        /// </summary>
        private void AddLog(string message)
        {
            LogAdded?.Invoke(this, message);
        }
    }
}
