/*
 * Checks, stores and runs device scripts kept in the scripts folder named by the settings manager.
 * CheckScripts splits the listed scripts into those whose local file matches its SHA-256 checksum
 * and those to download, SaveScriptsAsync writes downloaded contents and reads them back, and
 * RunDeviceScriptAsync launches a script through the handler registered for its extension. Each
 * file that passes a check stays open read-only in _lockedFiles, so other processes cannot write
 * to it before it runs; CleanUp closes them all and belongs after the scripts have run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Debug;
using Shared.Utility;

namespace Shared.Client.DeviceClaims.Implementations
{
    public class DeviceScriptHandler : IDeviceScriptHandler
    {
        private readonly ISettingsManager _settingsManager;
        private readonly Dictionary<string, ScriptExtensionHandler> _extensionHandlers;
        /// <summary>
        /// Streams opened with FileShare.Read: others may read these files but not write to them
        /// while the streams are held.
        /// </summary>
        private readonly List<FileStream> _lockedFiles = new List<FileStream>();

        public DeviceScriptHandler(ISettingsManager settingsManager,
            List<ScriptExtensionHandler> extensionHandlers = null)
        {
            _settingsManager = settingsManager;
            _extensionHandlers = new Dictionary<string, ScriptExtensionHandler>();
            // A null list gives no handlers, and two handlers with the same Extension make Add
            // throw. Keys are compared as written while lookups use the lower-cased extension with
            // its dot, so a handler registered as ".SH" is never found.
            foreach (var handler in extensionHandlers ?? new List<ScriptExtensionHandler>())
            {
                _extensionHandlers.Add(handler.Extension, handler);
            }
        }

        public Dictionary<string, string> CheckScripts(
            List<DeviceScriptChecksumContract> scriptChecksums,
            out Dictionary<string, string> scriptsAlreadyExist)
        {
            var filesToDownload = new Dictionary<string, string>();
            scriptsAlreadyExist = new Dictionary<string, string>();
            foreach (var deviceScript in scriptChecksums)
            {
                if (!TryGetScriptPath(deviceScript.Filename, out var destinationPath))
                {
                    Log.Warn($"Device script file name '{deviceScript.Filename}' is outside the scripts folder. Skipping it.");
                    continue;
                }

                if (File.Exists(destinationPath))
                {
                    // The stream is opened before hashing and kept on success, so the bytes that
                    // were hashed cannot change before the script runs.
                    var fileStream = new FileStream(destinationPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    _lockedFiles.Add(fileStream);

                    var isChecksumValid = CalculateHashAndCompare(fileStream, deviceScript.ChecksumSha256);

                    if (isChecksumValid)
                    {
                        scriptsAlreadyExist.Add(deviceScript.Name, destinationPath);
                        continue;
                    }

                    Log.Warn(
                        $"Checksum of local file '{deviceScript.Filename}' is invalid - trigger re-download");
                    _lockedFiles.Remove(fileStream);
                    fileStream.Close();
                }

                // Both dictionaries are keyed by Name, so two listed scripts with the same Name
                // make Add throw.
                filesToDownload.Add(deviceScript.Name, destinationPath);
            }

            return filesToDownload;
        }

        private bool TryGetScriptPath(string filename, out string filePath)
        {
            var scriptsPath = _settingsManager.ScriptsPath;
            filePath = Path.Combine(scriptsPath, filename);
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(scriptsPath) ? "." : scriptsPath);
            var relativePath = Path.GetRelativePath(basePath, Path.GetFullPath(filePath));
            // Worked example with ScriptsPath "/data/scripts": "a/b.sh" gives the relative path
            // "a/b.sh" and is accepted, while "../x.sh" resolves to "/data/x.sh", gives "../x.sh"
            // and is rejected, as is a name resolving to the folder itself, whose relative path is
            // ".". An empty ScriptsPath is measured against the current directory.
            return relativePath != "." && relativePath != ".." &&
                   !relativePath.StartsWith(".." + Path.DirectorySeparatorChar) &&
                   !relativePath.StartsWith(".." + Path.AltDirectorySeparatorChar) &&
                   !Path.IsPathRooted(relativePath);
        }

        private static bool CalculateHashAndCompare(FileStream fileStream, string scriptChecksum)
        {
            using var sha256 = SHA256.Create();
            // Each pair of hex digits becomes one byte, so "0a1F" gives {0x0A, 0x1F}; either
            // letter case is accepted, an odd-length checksum makes Substring throw and a non-hex
            // pair makes Convert.ToByte throw.
            var expectedHash = Enumerable.Range(0, scriptChecksum.Length)
                .Where(x => x % 2 == 0)
                .Select(x => Convert.ToByte(scriptChecksum.Substring(x, 2), 16)).ToArray();

            return sha256
                .ComputeHash(fileStream)
                .SequenceEqual(expectedHash);
        }

        public Task SaveScriptsAsync(Task<List<DeviceScriptFileContract>> downloadTask)
        {
            // The continuation runs even when the download failed; task.Result then throws and the
            // returned task faults.
            return downloadTask
                .ContinueWith(task =>
                    {
                        try
                        {
                            foreach (var deviceScript in task.Result ?? new List<DeviceScriptFileContract>())
                            {
                                if (!TryGetScriptPath(deviceScript.Filename, out var filePath))
                                {
                                    Log.Warn($"Device script '{deviceScript.Name}' has a file name outside the scripts folder. Skipping it.");
                                    continue;
                                }

                                Log.Info($"Saving device script '{deviceScript.Name}' to '{filePath}'.");
                                Filesystem.CreateDirectory(_settingsManager.ScriptsPath);

                                File.WriteAllBytes(filePath, deviceScript.File);
                                // Permissions are set before the file is reopened and locked, so
                                // the read-back check covers the file as it will be run.
                                SetFilePermissions(filePath);

                                var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read,
                                    FileShare.Read);
                                _lockedFiles.Add(fileStream);

                                // Reading the file back through the held stream confirms the disk
                                // holds exactly the downloaded bytes; a different length or any
                                // differing byte counts as tampering.
                                if (fileStream.Length == deviceScript.File.Length)
                                {
                                    var buffer = new byte[fileStream.Length];
                                    fileStream.Read(buffer, 0, (int)fileStream.Length);

                                    if (Enumerable.SequenceEqual(buffer, deviceScript.File))
                                    {
                                        continue;
                                    }
                                }

                                Log.Warn($"Device script '{deviceScript.Name}' is tampered before execution. Skipping it.");
                                // The handle is closed before deleting, since an open handle from
                                // this process can make File.Delete fail.
                                fileStream.Dispose();
                                _lockedFiles.Remove(fileStream);
                                File.Delete(filePath);
                            }
                        }
                        catch (IOException e)
                        {
                            Log.Warn($"Error during saving scripts. {e.Message}");
                            throw;
                        }
                        catch (SystemException e)
                        {
                            Log.Warn($"Error during saving scripts. {e.Message}");
                            throw;
                        }
                    },
                    TaskScheduler.Default);
        }

        protected virtual void SetFilePermissions(string filePath)
        {
            // On default nothing needs to be done
        }

        public Task<string> RunDeviceScriptAsync(Task<string> scriptDownloadTask, string args, int timeout)
        {
            return scriptDownloadTask.ContinueWith(_ =>
                {
                    try
                    {
                        // The continuation runs only after the download task has finished; a
                        // failed download makes Result throw an AggregateException, which is
                        // logged below.
                        var scriptPath = scriptDownloadTask.Result;
                        if (!File.Exists(scriptPath))
                        {
                            Log.Warn($"Script file '{scriptPath}' doesn't exist.");
                            return null;
                        }

                        var extension = Path.GetExtension(scriptPath)?.ToLower();

                        ProcessStartInfo scriptProcessStartInfo = null;
                        // Without a handler for the extension, null start info goes to
                        // ProcessExecution together with the script path and arguments.
                        if (extension != null && _extensionHandlers.ContainsKey(extension))
                        {
                            scriptProcessStartInfo = _extensionHandlers[extension].CreateProcessInfo(scriptPath, args);
                        }

                        return ProcessExecution.RunProcessAndGetOutput(scriptPath, args, scriptProcessStartInfo,
                            timeout, true);
                    }
                    catch (AggregateException e)
                    {
                        Log.Warn($"Script download failed. Reason: {e.InnerException?.Message}");
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Unexpected error while running device script. {e}");
                    }

                    // The failure paths inside the try all yield null instead of a faulted task,
                    // so callers must check the result for null.
                    return null;
                }, CancellationToken.None,
                TaskContinuationOptions.LongRunning, TaskScheduler.Default);
        }

        public void CleanUp()
        {
            foreach (var fileStream in _lockedFiles)
            {
                // Disposing unlocks the files; the list is then cleared, so a later call finds
                // nothing to close.
                fileStream.Dispose();
            }

            _lockedFiles.Clear();
        }
    }
}
