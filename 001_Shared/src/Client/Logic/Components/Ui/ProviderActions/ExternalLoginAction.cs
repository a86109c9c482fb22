using System;
using Shared.Client.App.Interfaces;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// SwitchUser asks for a logout first. LiveAppInstance is null when no app instance is involved.
/// </summary>
public class ExternalLoginAction : AuthenticationLoginAction
{
    // Whether the login via the external identity provider is in progress
    public bool LoginInProgress { get; set; }
    public string Username { get; set; }
    // The id of the external provider, if configured.
    public string Provider { get; set; }
    // Indicates that the action should perform a logout first
    public bool SwitchUser { get; set; }

    public Guid? LiveAppInstance { get; set; }
}
