/*
 * Checks two things before removing a profile: the Controller's add-and-remove setting, then that
 * a listed profile has the contract's id as its ExtractedId. Either failed check logs a warning
 * and returns null, and so does success.
 */
using Shared.Client.App;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Removes the profile with the id, unless the Controller's policy hides adding and removing profiles.
/// </summary>
public class RemoveProfileContractLogic(SetProfileContract contract) : IncomingContractLogic<SetProfileContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        if (context.StatusProvider.ClientSettings.ShowAddAndRemoveProfiles == ShowOrHide.Hide)
        {
            Log.Warn("The Controller's policy does not let profiles be removed.");
            return null;
        }

        // Only the first listed profile with a matching ExtractedId is removed.
        var profile = context.StatusProvider.SetupLogic.ListProfiles().FirstOrDefault(candidate => candidate.ExtractedId == Contract.Profile);
        if (profile == null)
        {
            Log.Warn($"No profile '{Contract.Profile}' to remove.");
            return null;
        }

        // RemoveProfileAsync is not awaited, so null is returned before the removal finishes and
        // any failure is not seen here.
        context.StatusProvider.SetupLogic.RemoveProfileAsync(profile);
        return null;
    }
}
