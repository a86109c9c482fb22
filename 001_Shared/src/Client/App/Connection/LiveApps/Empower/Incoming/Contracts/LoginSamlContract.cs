namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// A sign-in through the browser; LiveAppInstance is the connection the link goes back to.
/// </summary>
public class LoginSamlContract
{
    public bool SwitchUser { get; set; }
    public Guid LiveAppInstance { get; set; }
}
