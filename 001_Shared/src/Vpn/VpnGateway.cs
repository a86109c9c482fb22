using System.Text.Json.Serialization;

namespace Shared.Vpn;

/// <summary>
/// One gateway of a deployed site, read from the site config's gateway entry, with the health
/// the client learns of it while connected. Equality covers the deployed values only.
/// </summary>
public class VpnGateway
{
    private string _address;

    public string Id { get; set; }

    /// <summary>
    /// "host:port" as the site config gives it, an IPv6 host in brackets; it sets
    /// <see cref="Hostname"/> and <see cref="Port"/>.
    /// </summary>
    [JsonPropertyName("address")]
    public string Address
    {
        get => _address;
        set
        {
            var index = value?.LastIndexOf(':') ?? -1;
            if (index == -1 || !int.TryParse(value[(index + 1)..], out var port))
            {
                throw new FormatException($"Gateway address '{value}' is not host:port.");
            }

            _address = value;
            Hostname = value[..index].Trim('[', ']');
            Port = port;
        }
    }

    [JsonIgnore]
    public string Hostname { get; private set; }

    [JsonIgnore]
    public int Port { get; private set; }

    /// <summary>
    /// "dtls" for DTLS over UDP; anything else is TLS over TCP.
    /// </summary>
    public string Protocol { get; set; }

    public int Weight { get; set; }

    [JsonIgnore]
    public uint AppsTotal { get; set; }

    [JsonIgnore]
    public uint AppsUnhealthy { get; set; }

    [JsonIgnore]
    public DateTime AppsHealthTime { get; set; }

    [JsonIgnore]
    public DateTime DeadAt { get; set; }

    public override bool Equals(object obj) =>
        obj is VpnGateway other && Id == other.Id && Address == other.Address && Protocol == other.Protocol && Weight == other.Weight;

    public override int GetHashCode() => HashCode.Combine(Id, Address, Protocol, Weight);
}
