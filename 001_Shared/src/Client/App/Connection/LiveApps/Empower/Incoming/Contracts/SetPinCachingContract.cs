namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// Whether the PIN of a certificate is kept while signed in.
/// </summary>
public class SetPinCachingContract
{
    public bool PinCaching { get; set; }
}
