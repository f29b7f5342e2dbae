using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace TouchpointAnalyticsClientCommons.Tests
{
    /// <summary>
    /// Values under HKLM set for one test. Dispose puts back what was there: an earlier
    /// value returns, a new value goes, and so do the keys made for it once they are empty.
    /// </summary>
    public sealed class RegistrySeed : IDisposable
    {
        private readonly List<Action> _undo = new List<Action>();

        /// <summary>
        /// Writing under HKLM needs an elevated process. Several Sets may touch one value; Dispose
        /// undoes them newest first, so the value from before the first Set is what remains.
        /// </summary>
        public RegistrySeed Set(string path, string name, object value)
        {
            var made = new List<string>();
            // Walks up from path while keys are missing, so made lists the keys CreateSubKey is
            // about to create, deepest first. A path without a backslash ends the walk at the
            // empty string.
            for (string key = path; key.Length > 0 && !Exists(key); key = key.Substring(0, Math.Max(0, key.LastIndexOf('\\'))))
            {
                made.Add(key);
            }

            object earlier;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
            {
                // Null means the value was absent; the undo then deletes it instead of restoring
                // it.
                earlier = key.GetValue(name);
                key.SetValue(name, value);
            }

            _undo.Add(() =>
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path, true))
                {
                    // DeleteValue with false does not throw if the value is already gone.
                    if (earlier == null)
                        key.DeleteValue(name, false);
                    else
                        key.SetValue(name, earlier);
                }
                // Deepest first, so a parent is checked only after its child may have gone; a key
                // that gained other values or subkeys stays.
                foreach (string key in made)
                {
                    bool empty;
                    using (RegistryKey opened = Registry.LocalMachine.OpenSubKey(key))
                    {
                        empty = opened.ValueCount == 0 && opened.SubKeyCount == 0;
                    }
                    if (empty)
                        Registry.LocalMachine.DeleteSubKey(key, false);
                }
            });
            return this;
        }

        private static bool Exists(string path)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
            {
                return key != null;
            }
        }

        public void Dispose()
        {
            for (int i = _undo.Count - 1; i >= 0; i--)
            {
                _undo[i]();
            }
        }
    }
}
