/*
 * Collects the device details that the register and verify requests send: machine name, first IPv4
 * address, a hardware id, fixed platform and agent strings, and the IANA time zone. Each getter
 * computes its value again on every read, and the fallible ones return a fixed value instead of
 * throwing.
 */
using System;
using System.Net.NetworkInformation;
using System.Management;
using System.Text.Json;
using Microsoft.Win32;

namespace PQCvpn
{
    /// <summary>
    /// Device information collector for registration
    /// </summary>
    public static class DeviceInfo
    {
        public static string DeviceName => Environment.MachineName;
        
        /// <summary>
        /// Returns the first non-loopback IPv4 address in the DNS entry for the host name, in the
        /// order the resolver lists them, and skips IPv6 addresses. If none is found, or the lookup
        /// fails, it returns 0.0.0.0.
        /// </summary>
        public static string LocalIPAddress
        {
            get
            {
                try
                {
                    var host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
                    foreach (var ip in host.AddressList)
                    {
                        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            if (!System.Net.IPAddress.IsLoopback(ip))
                                return ip.ToString();
                        }
                    }
                    return "0.0.0.0";
                }
                catch { return "0.0.0.0"; }
            }
        }

        /// <summary>
        /// The machine's UUID from WMI, else the registry's MachineGuid, else one fixed value, so
        /// that register and verify always send the same id.
        /// </summary>
        public static string HardwareUUID
        {
            get
            {
                try
                {
                    // Takes the first result whose UUID is non-empty; an empty result or a WMI
                    // error falls through to the registry.
                    using var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
                    foreach (var obj in searcher.Get())
                    {
                        var uuid = obj["UUID"]?.ToString();
                        if (!string.IsNullOrEmpty(uuid))
                            return uuid;
                    }
                }
                catch { }

                try
                {
                    using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                    if (key?.GetValue("MachineGuid") is string machineGuid && !string.IsNullOrEmpty(machineGuid))
                        return machineGuid;
                }
                catch { }

                return "00000000-0000-0000-0000-000000000000";
            }
        }

        public static string Platform => "windows";
        
        public static string UserAgent => "PQCvpn-Windows/3.0";
        
        /// <summary>
        /// Converts the Windows zone id, for example Pacific Standard Time to America/Los_Angeles.
        /// When no mapping exists the Windows id is returned unchanged, and any error gives UTC.
        /// </summary>
        public static string IanaTimezone
        {
            get
            {
                try
                {
                    var id = TimeZoneInfo.Local.Id;
                    if (TimeZoneInfo.TryConvertWindowsIdToIanaId(id, out var ianaId))
                    {
                        return ianaId;
                    }
                    return id;
                }
                catch
                {
                    return "UTC";
                }
            }
        }
    }
}
