/*
 * Builds a session's DeviceClaimsToken in one synchronous pass. The system information provider
 * renews the current token, then managed-app-config claims and answered on-demand checks are
 * added, and device scripts run when checksums are given. The finished token replaces
 * DeviceClaimsToken and is published through DeviceClaimsUpdated; CleanUp resets it to an empty
 * token. NotifyOnDeviceClaimsNeedUpdate only raises an event, so its subscriber decides when
 * StartDeviceClaimsUpdate runs. Subclasses can switch scripts off through CanRunDeviceScripts.
 */
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.DeviceClaims;

/// <summary>
/// Keeps the device claims of a session: the system's claims, the answers to the Controller's
/// on-demand checks and the output of its device scripts.
/// </summary>
public class DeviceClaimsHandler : IDeviceClaimsHandler, IDeviceClaimsTokenConsumer
{
    /// <summary>
    /// Timeout passed to RunDeviceScriptAsync for each script. Scripts run one after another, so
    /// the waits add up over several scripts.
    /// </summary>
    private const int DeviceScriptTimeoutMs = 60000;
    private readonly AppConfiguration _configuration;
    private readonly ClientType _clientType;

    public DeviceClaimsHandler(Setup setup, AppConfiguration configuration, ClientType clientType)
    {
        _configuration = configuration;
        _clientType = clientType;
    }

    /// <summary>
    /// Raised when the claims should be collected anew, for the session to start an update.
    /// </summary>
    public event Action DeviceClaimsNeedUpdate;

    public event Action<DeviceClaimsToken> DeviceClaimsUpdated;

    public DeviceClaimsToken DeviceClaimsToken { get; private set; } = new();

    /// <summary>
    /// Runs on the caller's thread, downloads and script runs included, and starts from the current
    /// token so its claims carry into the renewal.
    /// </summary>
    public virtual void StartDeviceClaimsUpdate(List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums,
                                                Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
    {
        UpdateDeviceClaims(DeviceClaimsToken, onDemandClaims, deviceScriptChecksums, downloadFunction);
    }

    public void NotifyOnDeviceClaimsNeedUpdate()
    {
        DeviceClaimsNeedUpdate?.Invoke();
    }

    /// <summary>
    /// Drops all claims and calls the script handler's CleanUp, so the next update starts from an
    /// empty token.
    /// </summary>
    public void CleanUp()
    {
        DeviceClaimsToken = new DeviceClaimsToken();
        _configuration.DeviceScriptHandler.CleanUp();
    }

    /// <summary>
    /// Device scripts run unless the platform says otherwise.
    /// </summary>
    protected virtual bool CanRunDeviceScripts() => true;

    /// <summary>
    /// Claims are added in a fixed order: renewed system claims, then managed-app-config claims,
    /// then on-demand answers, then script output. What a later AddClaim with the same name does is
    /// up to DeviceClaimsToken.
    /// </summary>
    protected void UpdateDeviceClaims(DeviceClaimsToken currentToken, List<OnDemandClaimContract> onDemandClaims,
                                      List<DeviceScriptChecksumContract> deviceScriptChecksums,
                                      Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
    {
        var token = _configuration.SystemInformationProvider.RenewAndMigrateClaims(currentToken, _clientType);
        token.AddClaims(_configuration.SettingsManager.ManagedAppConfigDeviceClaims());

        // A null list counts as empty. A check whose value is null adds no claim, so a check with
        // no answer is left out rather than sent empty.
        foreach (var onDemandClaim in onDemandClaims ?? [])
        {
            var value = _configuration.DemandClaimProvider.GetOnDemandClaimValue(onDemandClaim);
            if (value != null)
            {
                token.AddClaim(onDemandClaim.ClaimName, value);
            }
        }

        // Scripts run only with at least one checksum and when the platform allows them; a null or
        // empty list skips them.
        if (deviceScriptChecksums is { Count: > 0 } && CanRunDeviceScripts())
        {
            RunDeviceScripts(token, deviceScriptChecksums, downloadFunction);
        }

        // The property is set before the event is raised, so a handler that reads
        // DeviceClaimsToken sees the new token.
        DeviceClaimsToken = token;
        Log.Debug($"Device claims updated: {token}");
        DeviceClaimsUpdated?.Invoke(token);
    }

    /// <summary>
    /// Each script's output becomes the claim named after the script; missing or changed scripts
    /// are downloaded first.
    /// </summary>
    private void RunDeviceScripts(DeviceClaimsToken token, List<DeviceScriptChecksumContract> checksums,
                                  Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
    {
        var scriptHandler = _configuration.DeviceScriptHandler;
        try
        {
            // CheckScripts returns the scripts to fetch (name to path) and puts those already
            // present in alreadyPresent. The paths map starts from the present ones, and
            // downloaded entries are added after the save, replacing an entry with the same name.
            var toDownload = scriptHandler.CheckScripts(checksums, out var alreadyPresent);
            var paths = new Dictionary<string, string>(alreadyPresent);
            if (toDownload.Count > 0)
            {
                // The download runs on the thread pool and the save is waited on synchronously, so
                // this blocks until the scripts are saved; a failure comes out as an
                // AggregateException.
                scriptHandler.SaveScriptsAsync(Task.Run(() => downloadFunction(toDownload.Keys))).Wait();
                foreach (var (name, path) in toDownload)
                {
                    paths[name] = path;
                }
            }

            foreach (var (name, path) in paths)
            {
                // Each script runs to completion through Result, one at a time, with an empty
                // argument string. Null output adds no claim, and output is trimmed, so "ok\n"
                // becomes the claim "ok".
                var output = scriptHandler.RunDeviceScriptAsync(Task.FromResult(path), "", DeviceScriptTimeoutMs).Result;
                if (output != null)
                {
                    token.AddClaim(name, output.Trim());
                }
            }
        }
        catch (AggregateException e)
        {
            // Only AggregateException, as thrown by Wait and Result, is caught here. Claims added
            // before the failure stay in the token, and the update still finishes.
            Log.Warn($"Device scripts could not be run: {e.InnerException?.Message}");
        }
        finally
        {
            // The handler's CleanUp runs after every attempt, whether it succeeded or failed.
            scriptHandler.CleanUp();
        }
    }
}
