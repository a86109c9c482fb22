/*
 * Describes the outcome of a client update: the Complete constructor carries the delegate that
 * starts installation and an optional link, while the state-only constructor leaves those null and
 * the flag false.
 */
namespace Shared.Client.Logic.Components.AutoUpdate.Types
{
    public class UpdateClientResult
    {
        public UpdateClientState State { get; }
        public StartUpdatingDelegate StartUpdateAction { get; }
        public string UpdateLink { get; }
        public bool IsUpgradableGnomeSoftware { get; }

        public UpdateClientResult(StartUpdatingDelegate startUpdating, string updateLink, bool isUpgradableGnomeSoftware = false)
        {
            State = UpdateClientState.Complete;
            StartUpdateAction = startUpdating;
            UpdateLink = updateLink;
            IsUpgradableGnomeSoftware = isUpgradableGnomeSoftware;
        }

        public UpdateClientResult(UpdateClientState state)
        {
            State = state;
        }
    }
}
