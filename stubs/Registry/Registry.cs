// Stand-in for the Windows registry (Microsoft.Win32.Registry), which .NET has only on Windows.
// PQCvpn.Core compiles this file in place of the real one when it is built off Windows, so that
// AuthManager and DeviceInfo keep their state there. Keys and values live in memory for the life
// of the process; only the members the project calls are here.
using System;
using System.Collections.Generic;

namespace Microsoft.Win32
{
    internal enum RegistryValueKind
    {
        String = 1,
        QWord = 11
    }

    internal static class Registry
    {
        public static readonly RegistryKey CurrentUser = new RegistryKey();
        public static readonly RegistryKey LocalMachine = new RegistryKey();
    }

    internal sealed class RegistryKey : IDisposable
    {
        private static readonly object _lock = new object();
        private readonly Dictionary<string, RegistryKey> _subKeys = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, object> _values = new(StringComparer.OrdinalIgnoreCase);

        public RegistryKey? OpenSubKey(string name) => Walk(name, create: false);

        public RegistryKey CreateSubKey(string name) => Walk(name, create: true)!;

        public void DeleteSubKeyTree(string name, bool throwOnMissingSubKey)
        {
            lock (_lock)
            {
                var parts = name.Split('\\', StringSplitOptions.RemoveEmptyEntries);
                var parent = parts.Length > 1 ? Walk(string.Join('\\', parts[..^1]), create: false) : this;
                if ((parent == null || !parent._subKeys.Remove(parts[^1])) && throwOnMissingSubKey)
                    throw new ArgumentException($"Registry key not found: {name}");
            }
        }

        public object? GetValue(string name)
        {
            lock (_lock)
                return _values.TryGetValue(name, out var value) ? value : null;
        }

        public void SetValue(string name, object value) => SetValue(name, value, RegistryValueKind.String);

        public void SetValue(string name, object value, RegistryValueKind valueKind)
        {
            lock (_lock)
                _values[name] = valueKind == RegistryValueKind.QWord ? Convert.ToInt64(value) : value;
        }

        public void Dispose() { }

        private RegistryKey? Walk(string name, bool create)
        {
            lock (_lock)
            {
                RegistryKey? key = this;
                foreach (var part in name.Split('\\', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!key._subKeys.TryGetValue(part, out var next))
                    {
                        if (!create)
                            return null;
                        next = key._subKeys[part] = new RegistryKey();
                    }
                    key = next;
                }
                return key;
            }
        }
    }
}
