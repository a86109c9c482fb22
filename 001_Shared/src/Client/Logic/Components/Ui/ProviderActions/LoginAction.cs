/*
 * Base for login actions. Authenticating mirrors the inherited Processing flag. SubmitWithLinks
 * records GoToLogin and then submits with processing. PlapResponse forwards to ServiceResponse,
 * which subclasses override; the base version throws ProviderNotSupportedException.
 */
using Shared.Utility;
using System;
using System.Text.Json.Serialization;
using Shared.Client.App.Interfaces;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

// Representation of the Login Action in protocol Shared.Service.Plap.
public abstract class LoginAction : ProcessingAction, ILoginAction
{
    public bool GoToLogin { get; private set; }
    public bool Authenticating
    {
        get => Processing;
        set => Processing = value;
    }

    public void SubmitWithLinks(bool goToLogin = false)
    {
        // GoToLogin is set before submitting, so anything that reacts to the submission sees the
        // new value.
        GoToLogin = goToLogin;
        SubmitWithProcessing();
    }

    public void PlapResponse(IConfiguratorManager configurationManager)
    {
        ServiceResponse(configurationManager);
    }

    public virtual void ServiceResponse(IConfiguratorManager configurationManager)
    {
        throw new Shared.Service.Exceptions.ProviderNotSupportedException("Identity provider is not supported");
    }
}
