using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Url;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Checks a profile link without setting it up; the UI reads back why it is refused.
/// </summary>
public class ValidateUrlContractLogic(UrlContract contract) : IncomingContractLogic<UrlContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        try
        {
            UrlFormatter.ValidateControllerUrl(Contract.Url, context.StatusProvider.ProfilesControlledByAdminCollectives, out _);
            return null;
        }
        catch (UrlException e)
        {
            return e.UserFriendlyError;
        }
    }
}
