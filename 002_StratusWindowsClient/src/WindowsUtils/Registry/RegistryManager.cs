using System;
using Microsoft.Win32;

namespace Stratus.WindowsClient.WindowsUtils.Registry
{
    /// <summary>
    ///     Utility to manage storage in registry.
    /// </summary>
    public class RegistryManager
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="RegistryManager" /> class.
        /// </summary>
        /// <param name="registryHive">A hive in the registry.</param>
        /// <param name="registryView">Architecture which should be viewed by </param>
        /// <param name="subKey">Sub structure of registry hive to be handled</param>
        public RegistryManager(RegistryHive registryHive, RegistryView registryView, string subKey)
        {
            _registryHive = registryHive;
            _registryView = registryView;
            _subKey = subKey;
        }

        /// <summary>
        /// Returns true when the sub key exists and keyName is null or empty, and false when the
        /// value exists but its text form is empty.
        /// </summary>
        private bool KeyExists(string keyName)
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(_registryHive, _registryView);
            using var subKey = baseKey.OpenSubKey(_subKey);

            if (subKey == null)
            {
                return false; // sub key doesn't even exist
            }

            if (string.IsNullOrEmpty(keyName))
            {
                return true; // if no key provided, we are fine with the subkey
            }

            // Values of any registry type are compared through their ToString form, so an empty
            // string value counts as missing.
            return !string.IsNullOrEmpty(subKey.GetValue(keyName)?.ToString());
        }

        private int ReadInt(string keyName)
        {
            // might throw exceptions
            var value = ReadString(keyName);
            // A null result from ReadString converts to 0 rather than throwing, while non-numeric
            // text throws FormatException to the caller.
            return Convert.ToInt32(value);
        }

        /// <summary>
        ///     Reads the string value for a key in registry
        /// </summary>
        /// <param name="keyName">Key name in registry to read</param>
        public string ReadString(string keyName)
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(_registryHive, _registryView);

            using var subKey = baseKey.OpenSubKey(_subKey);
            try
            {
                // A missing sub key or value gives null here instead of an exception.
                var value = subKey?.GetValue(keyName);
                // Binary values come back as uppercase hex, for example bytes 0x0A 0xFF give
                // "0AFF".
                if (value is byte[] data)
                {
                    return Convert.ToHexString(data);
                }

                return value != null ? value.ToString() : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        ///     Writes a value to a registry key
        /// </summary>
        /// <param name="keyName">Key name to write</param>
        /// <param name="value">Value of the key</param>
        private bool Write<T>(string keyName, T value)
        {
            try
            {
                // Any failure while opening, creating or writing is reported as false and the
                // exception is not rethrown.
                RegistryKey baseKey = RegistryKey.OpenBaseKey(_registryHive, _registryView);

                //If exists OpenSubKey opens it, otherwise creates it
                RegistryKey subKey = baseKey.OpenSubKey(_subKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (subKey != null)
                {
                    subKey.SetValue(keyName, value);
                    subKey.Close();
                }
                else
                {
                    // CreateSubKey also creates any missing intermediate keys along the path.
                    subKey = baseKey.CreateSubKey(_subKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
                    if (subKey != null)
                    {
                        subKey.SetValue(keyName, value);
                        subKey.Close();
                    }
                }

                baseKey.Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        ///     Deletes a registry key
        /// </summary>
        /// <param name="keyName">Key name to delete in registry</param>
        private bool DeleteKey(string keyName)
        {
            try
            {
                using RegistryKey baseKey = RegistryKey.OpenBaseKey(_registryHive, _registryView);
                // Opened for writing; a missing sub key is left missing, and there is no value to delete.
                using RegistryKey subKey = baseKey.OpenSubKey(_subKey, true);
                // DeleteValue throws when the value is missing, so a missing value makes this
                // return false.
                subKey?.DeleteValue(keyName);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private bool DeleteSubKeyTree()
        {
            try
            {
                using RegistryKey baseKey = RegistryKey.OpenBaseKey(_registryHive, _registryView);
                // The key is opened only to test that it exists, so deleting a missing tree still
                // returns true.
                using var key = baseKey.OpenSubKey(_subKey);
                if (key != null)
                {
                    baseKey.DeleteSubKeyTree(_subKey);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        ///     Checks if a registry key with a name exists.
        ///     Only checks if subkey is provided.
        ///     Returns false if a value exists, but empty
        /// </summary>
        /// <param name="query">Syntax with which a key is queried</param>
        /// <param name="view">It is possible to work on 32 or 64 bit subtrees in registry.</param>
        public static bool RegKeyExists(RegistryQuery query, RegistryView view = RegistryView.Default)
        {
            // The query's Value part names the registry value, and Key is the sub key path under
            // the hive.
            var registryManager = new RegistryManager(ParseRegistryHive(query.Root), view, query.Key);
            return registryManager.KeyExists(query.Value);
        }

        /// <summary>
        ///     Retrieves the string value for a registry key
        ///     Returns null if subkey or value not found.
        /// </summary>
        /// <param name="query">Syntax with which a key is queried</param>
        /// <param name="view">It is possible to work on 32 or 64 bit subtrees in registry.</param>
        public static string ReadRegValue(RegistryQuery query, RegistryView view = RegistryView.Default)
        {
            var registryManager = new RegistryManager(ParseRegistryHive(query.Root), view, query.Key);
            return registryManager.ReadString(query.Value);
        }

        /// <summary>
        ///     Retrieves the int value for a registry key
        /// </summary>
        /// <param name="query">Syntax with which a key is queried</param>
        /// <param name="view">It is possible to work on 32 or 64 bit subtrees in registry.</param>
        public static int ReadRegValueInt(RegistryQuery query, RegistryView view = RegistryView.Default)
        {
            var registryManager = new RegistryManager(ParseRegistryHive(query.Root), view, query.Key);
            return registryManager.ReadInt(query.Value);
        }

        /// <summary>
        ///     Writes a key into the registry.
        ///     If sub tree does not exist yet, it is created.
        /// </summary>
        /// <param name="query">Syntax with which a key is queried</param>
        /// <param name="value">The value to be written to the registry</param>
        /// <param name="view">It is possible to work on 32 or 64 bit subtrees in registry.</param>
        public static bool WriteRegValue<T>(RegistryQuery query, T value,
            RegistryView view = RegistryView.Default)
        {
            var registryManager = new RegistryManager(ParseRegistryHive(query.Root), view, query.Key);
            return registryManager.Write(query.Value, value);
        }

        /// <summary>
        ///     Removes a key from the registry.
        /// </summary>
        /// <param name="query">Syntax with which a key is queried</param>
        /// <param name="view">It is possible to work on 32 or 64 bit subtrees in registry.</param>
        public static bool RemoveRegValue(RegistryQuery query, RegistryView view = RegistryView.Default)
        {
            var registryManager = new RegistryManager(ParseRegistryHive(query.Root), view, query.Key);
            return registryManager.DeleteKey(query.Value);
        }

        /// <summary>
        ///     Removes an entire subkey/structure from the registry.
        /// </summary>
        /// <param name="query">Syntax with which a key is queried</param>
        /// <param name="view">It is possible to work on 32 or 64 bit subtrees in registry.</param>
        public static bool RemoveRegSubkey(RegistryQuery query, RegistryView view = RegistryView.Default)
        {
            var registryManager = new RegistryManager(ParseRegistryHive(query.Root), view, query.Key);
            return registryManager.DeleteSubKeyTree();
        }

        /// <summary>
        ///     Parses input hive to existing type
        /// </summary>
        /// <param name="root">a string from input</param>
        private static RegistryHive ParseRegistryHive(string root)
        {
            // Matching ignores case, as the registry does; an empty root falls to the default.
            switch (root?.ToUpperInvariant())
            {
                case "HKEY_CLASSES_ROOT":
                case "HKCR":
                    return RegistryHive.ClassesRoot;
                case "HKEY_CURRENT_USER":
                case "HKCU":
                    return RegistryHive.CurrentUser;
                case "HKEY_LOCAL_MACHINE":
                case "HKLM":
                    return RegistryHive.LocalMachine;
                case "HKEY_USERS":
                case "HKU":
                    return RegistryHive.Users;
                case "HKEY_CURRENT_CONFIG":
                case "HKCC":
                    return RegistryHive.CurrentConfig;
                default:
                    // Unknown or empty roots map to HKEY_LOCAL_MACHINE.
                    return RegistryHive.LocalMachine;
            }
        }

        private readonly RegistryHive _registryHive;
        private readonly RegistryView _registryView;
        private readonly string _subKey;
    }
}
