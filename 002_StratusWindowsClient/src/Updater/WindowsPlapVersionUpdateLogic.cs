/*
 * Uses the "/S /L /X" installer arguments. After one successful install, this object refuses every
 * later trigger, while a failed update leaves triggering allowed.
 */
using Shared.Client.Logic.Components.Ui.Types;

namespace Stratus.WindowsClient.Updater
{
    public class WindowsPlapVersionUpdateLogic : WindowsServiceVersionUpdateLogic
    {
        private bool _waitingForReboot = false;

        protected override string InstallerArgs
        {
            get { return "/S /L /X"; }
        }

        protected override bool CanTriggerUpdate()
        {
            return !_waitingForReboot;
        }

        protected override void OnUpdateError() { }

        protected override void OnUpdateSuccessfullyFinished()
        {
            _waitingForReboot = true;
        }
    }
}
