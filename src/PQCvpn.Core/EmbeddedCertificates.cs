using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace PQCvpn
{
    /// <summary>
    /// The API client's certificate, key and CA chain, embedded in this assembly and written to
    /// temp files the first time each is asked for in a process.
    /// </summary>
    public static class EmbeddedCertificates
    {
        private static readonly object _lock = new object();
        private static readonly Dictionary<string, string> _paths = new Dictionary<string, string>();

        public static string? GetClientCertPath() => GetPath("restgw_client_full_chain.crt");
        public static string? GetClientKeyPath() => GetPath("restgw_client.key");
        public static string? GetCAChainPath() => GetPath("restgw-ca-chain.crt");

        /// <summary>
        /// Returns null when the resource is missing or its temp file cannot be written.
        /// </summary>
        private static string? GetPath(string resourceName)
        {
            lock (_lock)
            {
                if (_paths.TryGetValue(resourceName, out var path) && File.Exists(path))
                    return path;

                try
                {
                    using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
                    if (stream == null)
                        return null;

                    var dir = Path.Combine(Path.GetTempPath(), "PQCvpn");
                    Directory.CreateDirectory(dir);
                    path = Path.Combine(dir, resourceName);
                    using (var file = File.Create(path))
                    {
                        stream.CopyTo(file);
                    }
                    _paths[resourceName] = path;
                    return path;
                }
                catch
                {
                    return null;
                }
            }
        }
    }
}
