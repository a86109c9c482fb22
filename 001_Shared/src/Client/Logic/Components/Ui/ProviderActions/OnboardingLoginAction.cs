/*
 * Onboarding login actions refuse automated responses: their ServiceResponse throws
 * OnboardingProviderNotSupportedException instead of the base's ProviderNotSupportedException.
 */
using Shared.Client.App.Interfaces;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public abstract class OnboardingLoginAction : LoginAction
{
    public override void ServiceResponse(IConfiguratorManager configurationManager)
    {
        throw new Shared.Service.Exceptions.OnboardingProviderNotSupportedException("On-boarding with two-factor authentication is not supported");
    }
    
}
