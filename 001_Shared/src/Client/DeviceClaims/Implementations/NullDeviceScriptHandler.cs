/*
 * Does no script work: every check reports nothing to download and nothing present, saving
 * completes at once, and running returns an empty string.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.DeviceClaims.Implementations
{
    public class NullDeviceScriptHandler : IDeviceScriptHandler
    {
        public Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> scriptChecksums, out Dictionary<string, string> scriptsAlreadyExist)
        {
            scriptsAlreadyExist = new Dictionary<string, string>();
            return new Dictionary<string, string>();
        }

        public Task SaveScriptsAsync(Task<List<DeviceScriptFileContract>> downloadTask)
        {
            return Task.FromResult(true);
        }

        public Task<string> RunDeviceScriptAsync(Task<string> scriptDownloadTask, string args, int timeout)
        {
            // The result is an empty string, not the null that DeviceScriptHandler returns when a
            // run fails.
            return Task.FromResult("");
        }
    }
}
