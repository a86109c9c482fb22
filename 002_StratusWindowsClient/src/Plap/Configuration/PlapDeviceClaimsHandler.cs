/*
 * Runs device claims updates for the PLAP client type and picks the calling context from the
 * settings' IsService flag. In service mode it updates directly; otherwise it runs the same update
 * inside the PlapImpersonator's user context. Device scripts are allowed only outside service
 * mode, and a newly available impersonator raises the base class's update notification.
 */
using Shared.Client.App.Configuration;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Setup;
using Shared.Debug;
using Shared.Client.DeviceClaims;
using Stratus.WindowsClient.WindowsUtils.Pipe.Interfaces;
using Shared.Client.App.Interfaces;

namespace Stratus.WindowsClient.Plap.Configuration;

public class PlapDeviceClaimsHandler : DeviceClaimsHandler
{
    private readonly ISettingsManager _settingsManager;
    private readonly PlapImpersonator _plapImpersonator;

    public PlapDeviceClaimsHandler(Setup? setup, AppConfiguration config, PlapImpersonator plapImpersonator) :
        base(setup, config, ClientType.Plap)
    {
        _plapImpersonator = plapImpersonator;
        _settingsManager = config.SettingsManager;
        _plapImpersonator.OnNewImpersonatorAvailable += NotifyOnDeviceClaimsNeedUpdate;
    }
    
    public override void StartDeviceClaimsUpdate(List<OnDemandClaimContract>? onDemandClaims,
        List<DeviceScriptChecksumContract>? deviceScriptChecksums,
        Func<IEnumerable<string>, List<DeviceScriptFileContract>?> downloadFunction)
    {
        // IsService is read on each call, so a change between calls switches the path taken.
        if (_settingsManager.IsService)
        {
            Log.Debug($"RunDeviceClaimsUpdate as service");
            UpdateDeviceClaims(DeviceClaimsToken, onDemandClaims, deviceScriptChecksums, downloadFunction);
        }
        else
        {
            Log.Debug($"Impersonating user to RunDeviceClaimsUpdate");
            Impersonate(new ImpersonateScope(() =>
            {
                UpdateDeviceClaims(DeviceClaimsToken, onDemandClaims, deviceScriptChecksums, downloadFunction);
            }));
        }
    }

    protected override bool CanRunDeviceScripts()
    {
        return !_settingsManager.IsService;
    }

    /// <summary>
    /// The impersonator takes a function that returns a value, so the scope is wrapped to return a
    /// dummy 1. An InvalidOperationException is logged as a closed pipe and ends the update without
    /// being rethrown.
    /// </summary>
    private void Impersonate(ImpersonateScope scope)
    {
        try
        {
            _plapImpersonator.Impersonate(() =>
            {
                scope();
                return 1;
            });
        }
        catch (InvalidOperationException e)
        {
            Log.Error($"Tried accessing closed pipe '{e.Message}'");
        }
    }
}
