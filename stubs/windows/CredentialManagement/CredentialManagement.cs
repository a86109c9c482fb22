// Stand-in for the CredentialManagement package (its wrapper of the Windows Credential Manager,
// advapi32 Cred*), which is not served here; compiled on every system. Generic credentials are kept
// in "credentials.json" in the folder "credentials" of the stand-in state, a target (compared
// without case, as Windows does) mapping to its username and password.
using System.Text.Json;
using StandIn.Windows;

namespace CredentialManagement;

public enum CredentialType
{
    Generic = 1
}

public enum PersistanceType
{
    LocalComputer = 2
}

public class Credential : IDisposable
{
    private static readonly object StoreLock = new();

    public CredentialType Type { get; set; }
    public PersistanceType PersistanceType { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public string Target { get; set; }

    public bool Save() => Update(store =>
    {
        store[Target] = new[] { Username, Password };
        return true;
    }, true);

    /// <summary>
    /// False, with Username and Password left as they are, when nothing is stored under Target.
    /// </summary>
    public bool Load() => Update(store =>
    {
        if (!store.TryGetValue(Target, out var saved))
        {
            return false;
        }

        Username = saved[0];
        Password = saved[1];
        return true;
    }, false);

    public bool Delete() => Update(store => store.Remove(Target), true);

    public void Dispose()
    {
    }

    internal static T Update<T>(Func<Dictionary<string, string[]>, T> action, bool save)
    {
        lock (StoreLock)
        {
            var file = Path.Combine(StandInState.Folder("credentials"), "credentials.json");
            var saved = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(file)) : null;
            var store = new Dictionary<string, string[]>(saved ?? new Dictionary<string, string[]>(), StringComparer.OrdinalIgnoreCase);
            var result = action(store);
            if (save)
            {
                File.WriteAllText(file, JsonSerializer.Serialize(store, new JsonSerializerOptions { WriteIndented = true }));
            }

            return result;
        }
    }
}

public class CredentialSet : List<Credential>, IDisposable
{
    private readonly string _target;

    /// <summary>
    /// The target may end with '*', which matches any rest.
    /// </summary>
    public CredentialSet(string target)
    {
        _target = target;
    }

    public void Load()
    {
        var prefix = _target.TrimEnd('*');
        AddRange(Credential.Update(store => store
            .Where(entry => _target.EndsWith('*')
                ? entry.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                : entry.Key.Equals(_target, StringComparison.OrdinalIgnoreCase))
            .Select(entry => new Credential
            {
                Type = CredentialType.Generic,
                PersistanceType = PersistanceType.LocalComputer,
                Target = entry.Key,
                Username = entry.Value[0],
                Password = entry.Value[1]
            })
            .ToList(), false));
    }

    public void Dispose()
    {
    }
}
