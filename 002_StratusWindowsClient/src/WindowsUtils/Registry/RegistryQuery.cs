/*
 * Splits a backslash-separated registry path into root, key and value strings for RegistryManager.
 * For "HKLM\Software\Vendor\Name", Root is "HKLM", Key is "Software\Vendor" and Value is "Name".
 */
using System.IO;
using System.Linq;

namespace Stratus.WindowsClient.WindowsUtils.Registry
{
    public class RegistryQuery
    {
        public readonly string Root;
        public readonly string Key;
        public readonly string Value;

        public RegistryQuery(string path)
            : this(FindRoot(path), path)
        {
        }

        public RegistryQuery(string root, string path)
            : this(root, FindKey(path), FindValue(path))
        {
        }

        public RegistryQuery(string root, string key, string value)
        {
            Key = key;
            Root = root;
            Value = value;
        }

        private static string FindRoot(string query)
        {
            char first = query.First();
            // A leading separator means no root was given; the empty root later falls to
            // RegistryManager's default hive.
            if (first == Path.DirectorySeparatorChar)
            {
                return ""; // default root
            }

            int separatorIndex = query.IndexOf(Path.DirectorySeparatorChar);
            if (separatorIndex == -1)
            {
                return ""; // default root
            }

            return query.Substring(0, separatorIndex);
        }

        private static string FindKey(string query)
        {
            if (string.IsNullOrEmpty(query) || query.LastIndexOf("\\") == -1)
            {
                return "";
            }

            // The last separator ends the key, e.g. "HKLM\Software\Vendor\Name" leaves
            // "HKLM\Software\Vendor"; cutting at the first separator then drops "HKLM", and the
            // loop strips the leading backslashes.
            string key = query.Substring(0, query.LastIndexOf("\\"));
            // remove root and separators from start
            int separatorIndex = key.IndexOf(Path.DirectorySeparatorChar);
            // A path with only one separator, such as "HKLM\Name", has no key and yields "".
            if (separatorIndex == -1)
            {
                return "";
            }
            else
            {
                key = key.Substring(separatorIndex);
                while (key.StartsWith($"{Path.DirectorySeparatorChar}", System.StringComparison.Ordinal))
                {
                    key = key.Remove(0, 1);
                }
            }

            return key;
        }

        private static string FindValue(string query)
        {
            // With no separator the index is -1, so the whole path becomes the value.
            return query?.Substring(query.LastIndexOf(Path.DirectorySeparatorChar) + 1);
        }
    }
}
