/*
 * Runs the service update flow with the "/S /E /X" installer arguments and lets only one update
 * run at a time. A trigger is refused while _installReady is false, and both the error and the
 * success callbacks set it back to true.
 */
using Shared.Client.Logic.Components.Ui.Types;

namespace Stratus.WindowsClient.Updater
{
    public class WindowsHeadlessVersionUpdateLogic : WindowsServiceVersionUpdateLogic
    {
        protected override string InstallerArgs
        {
            get { return "/S /E /X"; }
        }

        private bool _installReady = true;

        protected override bool CanTriggerUpdate()
        {
            if (!_installReady)
            {
                return false;
            }

            _installReady = false;
            return true;
        }

        protected override void OnUpdateError()
        {
            _installReady = true;
        }

        protected override void OnUpdateSuccessfullyFinished()
        {
            _installReady = true;
        }
    }
}
