// Stand-in for Microsoft.Win32.RegistryKey (Windows registry) on a host without one. Each hive is a
// JSON file named after its RegistryHive ("LocalMachine.json", ...) in the folder "registry" of the stand-in state, mapping a key path to its
// values: strings as JSON strings, DWORDs as numbers, binary values as arrays of bytes. Key paths
// are compared without case, with doubled and trailing backslashes ignored; both views share one
// store. Where a full path "HIVE\key\value" arrives as a value name (RegistryQuery splits on the
// host's path separator, '/' here), it is split at backslashes as Windows would have split it.
using System.Text.Json;
using System.Text.Json.Nodes;
using StandIn.Windows;

namespace Microsoft.Win32;

/// <summary>
/// The writable flag is ignored in this stub, so every key it opens accepts SetValue and
/// DeleteValue; Windows throws UnauthorizedAccessException when a key opened read-only is written.
/// </summary>
public sealed class RegistryKey : IDisposable
{
    private static readonly object StoreLock = new();
    private readonly RegistryHive _hive;
    private readonly string _path;

    private RegistryKey(RegistryHive hive, string path)
    {
        _hive = hive;
        _path = path;
    }

    public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view) => new(hKey, "");

    public RegistryKey OpenSubKey(string name) => OpenSubKey(name, false);

    public RegistryKey OpenSubKey(string name, RegistryKeyPermissionCheck permissionCheck) => OpenSubKey(name, true);

    public RegistryKey OpenSubKey(string name, bool writable)
    {
        var path = Combine(_path, name);
        return Update(_hive, hive => hive.ContainsKey(path) ? new RegistryKey(_hive, path) : null, false);
    }

    public RegistryKey CreateSubKey(string subkey) => CreateSubKey(subkey, RegistryKeyPermissionCheck.ReadWriteSubTree);

    public RegistryKey CreateSubKey(string subkey, RegistryKeyPermissionCheck permissionCheck)
    {
        var path = Combine(_path, subkey);
        return Update(_hive, hive =>
        {
            for (var end = path.IndexOf('\\'); ; end = path.IndexOf('\\', end + 1))
            {
                var parent = end < 0 ? path : path[..end];
                hive.TryAdd(parent, new JsonObject());
                if (end < 0)
                {
                    return new RegistryKey(_hive, path);
                }
            }
        }, true);
    }

    public object GetValue(string name)
    {
        var (hive, path, valueName) = Resolve(name);
        return Update(hive, store =>
        {
            if (!store.TryGetValue(path, out var values) || values[valueName] is not { } node)
            {
                return null;
            }

            return node.GetValueKind() switch
            {
                JsonValueKind.Number => node.GetValue<int>(),
                JsonValueKind.Array => node.AsArray().Select(b => b.GetValue<byte>()).ToArray(),
                _ => (object)node.GetValue<string>()
            };
        }, false);
    }

    public object GetValue(string name, object defaultValue) => GetValue(name) ?? defaultValue;

    public void SetValue(string name, object value) => SetValue(name, value, value switch
    {
        int => RegistryValueKind.DWord,
        byte[] => RegistryValueKind.Binary,
        _ => RegistryValueKind.String
    });

    public void SetValue(string name, object value, RegistryValueKind valueKind)
    {
        var node = valueKind switch
        {
            RegistryValueKind.DWord => JsonValue.Create(Convert.ToInt32(value)),
            RegistryValueKind.Binary => new JsonArray(((byte[])value).Select(b => (JsonNode)JsonValue.Create(b)).ToArray()),
            _ => (JsonNode)JsonValue.Create(value?.ToString())
        };
        var (hive, path, valueName) = Resolve(name);
        Update(hive, store =>
        {
            if (!store.TryGetValue(path, out var values))
            {
                values = store[path] = new JsonObject();
            }

            values[valueName] = node;
            return true;
        }, true);
    }

    public void DeleteValue(string name)
    {
        var (hive, path, valueName) = Resolve(name);
        Update(hive, store => store.TryGetValue(path, out var values) && values.Remove(valueName)
                                  ? true
                                  : throw new ArgumentException($"No value '{name}' exists."), true);
    }

    /// <summary>
    /// A subkey that does not exist deletes nothing here and raises no error, where Windows throws
    /// ArgumentException.
    /// </summary>
    public void DeleteSubKeyTree(string subkey)
    {
        var path = Combine(_path, subkey);
        Update(_hive, store =>
        {
            foreach (var key in store.Keys.Where(k => k.Equals(path, StringComparison.OrdinalIgnoreCase)
                                                      || k.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                store.Remove(key);
            }

            return true;
        }, true);
    }

    /// <summary>
    /// Close and Dispose do nothing in this stub, so the key stays usable afterwards; on Windows
    /// they release the handle, and later calls throw ObjectDisposedException.
    /// </summary>
    public void Close()
    {
    }

    public void Dispose()
    {
    }

    private (RegistryHive hive, string path, string valueName) Resolve(string name)
    {
        name ??= "";
        var separator = name.LastIndexOf('\\');
        if (separator < 0)
        {
            return (_hive, _path, name);
        }

        var hive = _hive;
        var keyPart = name[..separator];
        var root = keyPart.Split('\\')[0];
        if (_path.Length == 0 && Hives.TryGetValue(root, out var named))
        {
            hive = named;
            keyPart = keyPart[root.Length..];
        }

        return (hive, Combine(_path, keyPart), name[(separator + 1)..]);
    }

    private static readonly Dictionary<string, RegistryHive> Hives = new(StringComparer.OrdinalIgnoreCase)
    {
        ["HKCR"] = RegistryHive.ClassesRoot, ["HKEY_CLASSES_ROOT"] = RegistryHive.ClassesRoot,
        ["HKCU"] = RegistryHive.CurrentUser, ["HKEY_CURRENT_USER"] = RegistryHive.CurrentUser,
        ["HKLM"] = RegistryHive.LocalMachine, ["HKEY_LOCAL_MACHINE"] = RegistryHive.LocalMachine,
        ["HKU"] = RegistryHive.Users, ["HKEY_USERS"] = RegistryHive.Users,
        ["HKCC"] = RegistryHive.CurrentConfig, ["HKEY_CURRENT_CONFIG"] = RegistryHive.CurrentConfig
    };

    private static string Combine(string path, string name)
    {
        return string.Join('\\', (path + "\\" + name).Split('\\', StringSplitOptions.RemoveEmptyEntries));
    }

    private static T Update<T>(RegistryHive hive, Func<Dictionary<string, JsonObject>, T> action, bool save)
    {
        lock (StoreLock)
        {
            var file = Path.Combine(StandInState.Folder("registry"), $"{hive}.json");
            var store = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase) { [""] = new JsonObject() };
            if (File.Exists(file) && JsonNode.Parse(File.ReadAllText(file)) is JsonObject saved)
            {
                foreach (var (key, values) in saved)
                {
                    store[Combine("", key)] = values?.AsObject().DeepClone().AsObject() ?? new JsonObject();
                }
            }

            var result = action(store);
            if (save)
            {
                var json = new JsonObject();
                foreach (var (key, values) in store.Where(entry => entry.Key.Length > 0))
                {
                    json[key] = values;
                }

                File.WriteAllText(file, json.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }

            return result;
        }
    }
}
