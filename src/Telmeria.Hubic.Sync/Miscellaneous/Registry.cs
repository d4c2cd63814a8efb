using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Telmeria.Utility;

namespace Telmeria.Hubic.Sync.Miscellaneous
{
    /// <summary>
    /// Static helpers over HKEY_CURRENT_USER only. The private constructor prevents instances.
    /// </summary>
    public class Registry
    {
        private Registry()
        {
        }

        /// <summary>
        /// Null key or value is stored as "", so a null key writes the key's default value. The
        /// subkey is created if missing. Failures are logged, never thrown.
        /// </summary>
        public static void Export(string key, string value, string registryDirectory)
        {
            value = value ?? "";
            key = key ?? "";
            try
            {
                var subkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(registryDirectory);
                subkey.SetValue(key, value);
                subkey.Close();
            }
            catch (Exception e)
            {
                Log.Main.Warn("Failed to export key {0} in {1}: {2}", key, registryDirectory, e);
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException when the value or its key is absent. Any stored type is returned
        /// through ToString.
        /// </summary>
        public static string Import(string key, string registryDirectory)
        {
            using (RegistryKey subkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(registryDirectory))
            {
                object value = subkey?.GetValue(key);
                if (value != null)
                    return value.ToString();
                throw new KeyNotFoundException(String.Format("Key {0} does not exist in {1}.", key, registryDirectory));
            }
        }

        /// <summary>
        /// Creates the subkey if it is missing. A missing value is ignored; other failures are
        /// logged.
        /// </summary>
        public static void Delete(string key, string registryDirectory)
        {
            try
            {
                var subkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(registryDirectory);
                subkey.DeleteValue(key, false);
                subkey.Close();
            }
            catch (Exception e)
            {
                Log.Main.Warn("Failed to delete key {0} in {1}: {2}", key, registryDirectory, e);
            }
        }

        /// <summary>
        /// Checks that a subkey exists, not a value. Errors are logged and reported as false.
        /// </summary>
        public static bool Exists(String name)
        {
            try
            {
                RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(name);
                if (key == null)
                    return false;
                key.Close();
                return true;
            }
            catch (Exception e)
            {
                Log.Main.Warn(e.ToString());
                return false;
            }
        }
    }
}
