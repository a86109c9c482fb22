/*
 * Base for per-extension launchers: Extension is the key DeviceScriptHandler looks up, and
 * CreateProcessInfo builds the start info for a script path and its arguments.
 */
using System.Diagnostics;

namespace Shared.Client.DeviceClaims.Implementations
{
    public abstract class ScriptExtensionHandler
    {
        public readonly string Extension;

        public abstract ProcessStartInfo CreateProcessInfo(string filePath, string args);

        protected ScriptExtensionHandler(string extension)
        {
            Extension = extension;
        }
    }
}
