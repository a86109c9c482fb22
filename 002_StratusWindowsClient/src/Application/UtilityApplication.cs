/*
 * Runs one helper action chosen by command-line options: waiting for the Windows tray, opening a
 * process, or launching an RDP, SSH or SMB connection from a URI. Start checks the options in a
 * fixed order and acts only on the first one that is set. The RDP, SSH and SMB paths go through
 * RunUtility. When the action returns a nonzero code, RunUtility shows the console window again
 * and waits for a key, so the user can read the error.
 */
using Shared.Debug;
using Shared.Debug.Interfaces;
using Stratus.WindowsClient.Application.Interfaces;
using Stratus.WindowsClient.Application.Logging.Settings.Logging;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.Utility;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Stratus.WindowsClient.Options;

namespace Stratus.WindowsClient.Application
{
    public class UtilityApplication : BaseEmptyApplication
    {
        private readonly UtilityOptions _options;
        /// <summary>
        /// These are the standard Win32 ShowWindow commands: 0 hides the window and 5 shows it.
        /// </summary>
        public const int SW_HIDE = 0;
        public const int SW_SHOW = 5;

        public UtilityApplication(UtilityOptions options)
        {
            _options = options;
        }

        public override void SetupLog(LogLevel parsedLogLevel)
        {
            // File logging under "utility" is always on, and console output is added only when
            // LogToConsole is set.
            var fileLog = new FileLog(ProgramPaths.GetLogsPath(), "utility");

            ConsoleLog consoleLog = null;
            if (_options.LogToConsole)
            {
                consoleLog = new ConsoleLog(true);
            }

            Log.Logger = new CompositeLogger(fileLog, consoleLog);
        }

        /// <summary>
        /// Start BT utility 
        /// </summary>
        public override int Start(WindowsLogicConfiguration windowsConfig)
        {
            // The console window handle is fetched up front so the RDP path can hide it and
            // RunUtility can show it again on failure.
            var cmdHandle = GetConsoleWindow();

            if (_options.WaitForWindows)
            {
                Log.Info("Waiting for Windows tray to load.");
                // Returns 0 if the tray was found within the wait given by the argument and -1
                // otherwise, without looking at the other options.
                var result = WaitForShell.WaitForTrayLoaded(60000) ? 0 : -1;
                Log.Info($"Windows tray found res '{result}'.");
                return result;
            }

            if (!string.IsNullOrEmpty(_options.OpenProcess))
            {
                Process.Start(new ProcessStartInfo()
                {
                    FileName = _options.OpenProcess,
                    UseShellExecute = true,
                    WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                });
                return 0;
            }

            if (!string.IsNullOrEmpty(_options.Rdp))
            {
                // For RDP the console is hidden before mstsc starts. SSH receives the handle
                // itself instead.
                ShowWindow(cmdHandle, SW_HIDE);
                return RunUtility(() => StartRdp(_options.Rdp), cmdHandle);
            }
            if (!string.IsNullOrEmpty(_options.Ssh))
            {
                return RunUtility(() => StartSsh(_options.Ssh, cmdHandle), cmdHandle);
            }
            if (!string.IsNullOrEmpty(_options.Smb))
            {
                return RunUtility(() => StartSmb(_options.Smb), cmdHandle);
            }
            
            Log.Info("No valid utility option found.");

            // This is reached when no option is set and gives exit code -1.
            return -1;
        }

        /// <summary>
        /// For example, if StartRdp returns -1 because mstsc.exe is missing, the hidden console
        /// comes back with its message and the prompt. A result of 0 exits without a prompt.
        /// </summary>
        private static int RunUtility(Func<int> runUtility, IntPtr cmdHandle)
        {
            int result = runUtility();
            if (result != 0)
            {
                ShowWindow(cmdHandle, SW_SHOW);
                Console.WriteLine("Press any key to exit...");
                Console.ReadKey();
            }
            return result;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        private static int StartSsh(string uri, IntPtr cmdHandle)
        {
            try
            {
                SshUri.Run(uri, cmdHandle);
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to run SSH: " + e.Message);
                return -1;
            }

            return 0;
        }

        private static int StartSmb(string uri)
        {
            try
            {
                SmbUri.Run(uri);
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to create the process: " + e.Message);
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Start mstsc.exe for the given RDP uri.
        /// </summary>
        private static int StartRdp(string uri)
        {
            // mstsc.exe is looked up under the systemroot environment variable, and the same path
            // is used to start it.
            if (!File.Exists(Environment.GetEnvironmentVariable("systemroot") + "\\system32\\mstsc.exe"))
            {
                Console.WriteLine("mstsc.exe is not installed");
                return -1;
            }

            var mstscParameters = $"{RdpUriParser.Parser(uri)}";
            if (string.IsNullOrEmpty(mstscParameters))
            {
                Console.WriteLine("No valid parameters");
                return -1;
            }

            Process.Start(new ProcessStartInfo()
            {
                FileName = Environment.GetEnvironmentVariable("systemroot") + "\\system32\\mstsc.exe",
                UseShellExecute = true,
                Arguments = mstscParameters,
                WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            });
            return 0;
        }
    }
}
