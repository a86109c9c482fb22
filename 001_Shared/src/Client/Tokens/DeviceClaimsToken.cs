using Shared.Utility.Json;

namespace Shared.Client.Tokens;

/// <summary>
/// The claims the device makes about itself; they are sent unsigned ("untrusted").
/// </summary>
public class DeviceClaimsToken
{
    public Dictionary<string, object> Plain { get; } = new();

    public void AddClaims(IDictionary<string, object> claims)
    {
        foreach (var (name, value) in claims)
        {
            AddClaim(name, value);
        }
    }

    public void AddClaim(string name, object value)
    {
        Plain[name] = value;
    }

    public override string ToString() => Plain.ToJson();
}
