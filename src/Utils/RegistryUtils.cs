/*
 * Wraps Microsoft.Win32 registry access: reading string or typed values, listing, opening or
 * creating subkeys, and writing or deleting values. The read methods catch their own exceptions,
 * log them at Info level and return null or default(T), so a missing key, a missing value and a
 * wrong type all read as "no value". The subkey-listing methods turn a missing key into an
 * exception that reaches the caller. The open methods swallow their errors.
 */
using Microsoft.Win32;
using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public class RegistryUtils
    {
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(RegistryUtils));

        /// <summary>
        /// Opens subKey read-only under rootKey. A value of another type, such as a REG_DWORD,
        /// fails the string cast and is logged, then returns null like a missing value.
        /// </summary>
        public static string ReadValue(RegistryKey rootKey, string subKey, string keyName)
        {
            if (subKey == null) return null;

            try
            {
                RegistryKey key = rootKey.OpenSubKey(subKey);
                // The value name is passed as given. Windows matches value names without regard to
                // case, but Mono's registry matches them exactly, so an upper-cased name would miss
                // a value written as e.g. "AllowMarketing".
                return key == null ? null : (string)key.GetValue(keyName);
            }
            catch (Exception e)
            {
                string message = String.Format("Error reading an entry from the registry {0}.{1}", subKey, keyName);
                LOG.Info(message, e);
                EventLogUtils.WriteEntryInEvents(message, System.Diagnostics.EventLogEntryType.Warning, WindowsEventCodes.RegistryRead);
            }

            return null;
        }

        /// <summary>
        /// Reads from a key the caller has already opened; the key is left open for the caller.
        /// </summary>
        public static string ReadValue(RegistryKey registryKey, string keyName)
        {
            if (registryKey == null) return null;

            try
            {
                return registryKey == null ? null : (string)registryKey.GetValue(keyName);
            }
            catch (Exception e)
            {
                string message = String.Format("Error reading an entry from the registry {0}.{1}", registryKey, keyName);
                LOG.Info(message, e);
                EventLogUtils.WriteEntryInEvents(message, System.Diagnostics.EventLogEntryType.Warning, WindowsEventCodes.RegistryRead);
            }

            return null;
        }

        /// <summary>
        /// The cast unboxes, so a REG_DWORD, which comes back as a boxed int, works with
        /// ReadValue&lt;int&gt;, while ReadValue&lt;long&gt; throws InvalidCastException and
        /// returns default. A missing value is null, which casts to null for reference types but
        /// throws for value types, so ReadValue&lt;int&gt; then returns 0.
        /// </summary>
        public static T ReadValue<T>(RegistryKey registryKey, string keyName)
        {
            if (registryKey == null)
                return default(T);

            try
            {
                return registryKey == null ? default(T) : (T)registryKey.GetValue(keyName);
            }
            catch (Exception e)
            {
                string message = String.Format("Error reading an entry from the registry {0}.{1}", registryKey, keyName);
                LOG.Info(message, e);
                EventLogUtils.WriteEntryInEvents(message, System.Diagnostics.EventLogEntryType.Warning, WindowsEventCodes.RegistryRead);
            }

            return default(T);
        }

        public static T ReadValue<T>(RegistryHive registryHive, string subkey, string valueName)
        {
            RegistryKey registryKey = null;

            try
            {
                // Uses the 64-bit view on a 64-bit OS whatever the process bitness, so a 32-bit
                // process reads the same keys instead of the WOW6432Node copies.
                RegistryView view = SystemUtils.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                registryKey = RegistryKey.OpenBaseKey(registryHive, view)
                    .OpenSubKey(subkey, false);

                if (registryKey != null)
                    return (T)registryKey.GetValue(valueName);

                // A missing key is thrown into the catch below so it is logged like other
                // failures; the path in the message looks like "LocalMachine\SOFTWARE\X".
                throw new Exception($"Can't OpenBaseKey at path '{System.IO.Path.Combine(registryHive.ToString(), subkey)}'");
            }
            catch (Exception e)
            {
                String message = String.Format("Error reading an entry from the registry ({0}.{1}).\nException : {2}",
                                                registryKey != null ? registryKey.ToString() : System.IO.Path.Combine(registryHive.ToString(), subkey),
                                                valueName,
                                                e.Message);
                LOG.Info(message);
                EventLogUtils.WriteEntryInEvents(message, System.Diagnostics.EventLogEntryType.Warning, WindowsEventCodes.RegistryRead);
            }

            return default(T);
        }

        public static bool SubKeyExists(RegistryKey rootKey, string subKey)
        {
            // Throws NullReferenceException when rootKey is null.
            return rootKey.OpenSubKey(subKey) != null;
        }

        public static void WriteValue(RegistryKey pRootRegistryKey, string pSubkey, RegistryValueKind pValueKind, string pValue)
        {
            // pSubkey is used as the value name directly on pRootRegistryKey; no subkey is opened
            // or created.
            pRootRegistryKey.SetValue(pSubkey, pValue, pValueKind);
        }

        /// <summary>
        /// Opens the key through OpenRegistry, which asks for write access. A null result becomes
        /// an exception that reaches the caller, and the opened key is disposed in every case.
        /// </summary>
        public static string[] GetSubKeyNames(RegistryHive registryHive, RegistryView registryView, string name)
        {
            RegistryKey rootRegistryKey = null;
            string[] subKeyNames = new string[0];

            try
            {
                rootRegistryKey = OpenRegistry(registryHive, registryView, name);

                if (rootRegistryKey != null)
                    subKeyNames = rootRegistryKey.GetSubKeyNames();
                else
                    throw new Exception($"Registry-Key cannot be 'Null' for combination of arguments.\nRegistryHive : '{registryHive}'\nRegistryView : '{registryView}'\nName : '{name}'");
            }
            catch (Exception exception)
            {
                throw exception;
            }
            finally
            {
                rootRegistryKey?.Dispose();
            }

            return subKeyNames;
        }

        /// <summary>
        /// Disposes the key passed in, even on success, so the caller must not use it afterwards. A
        /// null key throws.
        /// </summary>
        public static string[] GetSubKeyNames(RegistryKey registryKey)
        {
            string[] subKeyNames = new string[0];

            try
            {
                if (registryKey != null)
                    subKeyNames = registryKey.GetSubKeyNames();
                else
                    throw new Exception("Registry-Key cannot be 'Null' to Get-SubkeyNames.");
            }
            catch (Exception exception)
            {
                throw exception;
            }
            finally
            {
                registryKey?.Dispose();
            }

            return subKeyNames;
        }

        /// <summary>
        /// Opens the named subkey with write access and returns null when the subkey does not
        /// exist. Any exception is swallowed.
        /// </summary>
        public static RegistryKey OpenRegistry(RegistryHive registryHive, RegistryView registryView, string name)
        {
            RegistryKey registryKey = null;

            try
            {
                registryKey = RegistryKey.OpenBaseKey(registryHive, registryView);
                registryKey = registryKey.OpenSubKey(name, true);
            }
            catch { }

            return registryKey;
        }

        /// <summary>
        /// When opening finds nothing, CreateSubKey creates the key and any missing parent keys.
        /// Errors are swallowed.
        /// </summary>
        public static RegistryKey OpenOrCreateRegistry(RegistryHive registryHive, RegistryView registryView, string name)
        {
            RegistryKey registryKey = null;

            try
            {
                registryKey = OpenRegistry(registryHive, registryView, name);

                if (registryKey == null)
                {
                    registryKey = RegistryKey.OpenBaseKey(registryHive, registryView);
                    registryKey = registryKey.CreateSubKey(name, RegistryKeyPermissionCheck.ReadWriteSubTree);
                }
            }
            catch { }

            return registryKey;
        }

        /// <summary>
        /// subkey is used as the value name, and a null key does nothing. With throwOnMissingSubKey
        /// true, a missing value makes RegistryKey.DeleteValue throw ArgumentException.
        /// </summary>
        public static void DeleteValue(RegistryKey registryKey, string subkey, bool throwOnMissingSubKey = true)
        {
            registryKey?.DeleteValue(subkey, throwOnMissingSubKey);
        }
    }
}
