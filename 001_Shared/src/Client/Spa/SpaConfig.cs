namespace Shared.Client.Spa;

/// <summary>
/// Single Packet Authorization: the key, and its name, that a client shows before a TLS connection.
/// </summary>
public class SpaConfig
{
    public string Name { get; set; }
    public string Key { get; set; }
}
