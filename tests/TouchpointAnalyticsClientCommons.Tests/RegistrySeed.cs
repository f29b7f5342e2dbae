using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace TouchpointAnalyticsClientCommons.Tests
{
    /// <summary>
    /// Seeds values under Registry.LocalMachine and, when disposed, removes the keys it created
    /// and the values it set under keys that were already there. Mono's file registry matches
    /// key names in any case but value names exactly.
    /// </summary>
    public sealed class RegistrySeed : IDisposable
    {
        private readonly List<string> _createdKeys = new List<string>();
        private readonly List<KeyValuePair<string, string>> _setValues = new List<KeyValuePair<string, string>>();

        public RegistrySeed Set(string path, string name, object value)
        {
            string[] parts = path.Split('\\');
            string created = null;
            for (int i = 1; i <= parts.Length && created == null; i++)
            {
                string part = string.Join("\\", parts, 0, i);
                using (RegistryKey existing = Registry.LocalMachine.OpenSubKey(part))
                {
                    created = existing == null ? part : null;
                }
            }

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
            {
                key.SetValue(name, value);
            }

            if (created != null)
                _createdKeys.Add(created);
            else
                _setValues.Add(new KeyValuePair<string, string>(path, name));
            return this;
        }

        public void Dispose()
        {
            foreach (var value in _setValues)
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(value.Key, true))
                {
                    key?.DeleteValue(value.Value, false);
                }
            }
            foreach (string key in _createdKeys)
            {
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
        }
    }
}
