using System.Security.Cryptography;
using System.Text.Json;

namespace Stratus.WindowsClient.SettingsManagement.DpApi;

/// <summary>
/// Strings by id in one file, as the contract <typeparamref name="T"/> in JSON, encrypted with
/// DPAPI for the current user. Every call reads the file, and every change writes it whole.
/// </summary>
public class DpApiKeychain<T> where T : IDpApiKeychainContract, new()
{
    private static readonly object FileLock = new();
    private readonly string _filePath;

    public DpApiKeychain(string filePath)
    {
        _filePath = filePath;
    }

    /// <summary>
    /// The data stored under the id, or null.
    /// </summary>
    public string Get(string id)
    {
        lock (FileLock)
        {
            return Read().Entries.GetValueOrDefault(id);
        }
    }

    /// <summary>
    /// Replaces any data stored under the id.
    /// </summary>
    public void Store(string id, string data)
    {
        lock (FileLock)
        {
            var contract = Read();
            contract.Entries[id] = data;
            Write(contract);
        }
    }

    public void Remove(string id)
    {
        lock (FileLock)
        {
            var contract = Read();
            if (contract.Entries.Remove(id))
            {
                Write(contract);
            }
        }
    }

    public List<string> GetIds()
    {
        lock (FileLock)
        {
            return Read().Entries.Keys.ToList();
        }
    }

    private T Read()
    {
        if (!File.Exists(_filePath))
        {
            return new T();
        }

        var json = ProtectedData.Unprotect(File.ReadAllBytes(_filePath), null, DataProtectionScope.CurrentUser);
        return JsonSerializer.Deserialize<T>(json);
    }

    private void Write(T contract)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        var json = JsonSerializer.SerializeToUtf8Bytes(contract);
        File.WriteAllBytes(_filePath, ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser));
    }
}
