/*
 * Runs a program in the interactive console session from a service: it takes the console user's
 * token, turns it into a primary token, builds that user's environment block and calls
 * CreateProcessAsUser on the user's desktop. The thread handle is closed at once, so the caller
 * owns only the process handle in the returned ProcessInformation. WaitForProcess and
 * TerminateProcess each close that handle, so only one of them should be called for each start.
 * GetProcess uses the process id, not the handle.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Shared.Debug;

namespace Stratus.WindowsClient.WindowsUtils;

/// <summary>
/// Starts a program on the desktop of the user at the console from a service that runs as
/// LocalSystem (with that user's token and environment), and follows it.
/// </summary>
public static class ProcessExtensions
{
    /// <summary>
    /// Values of the Win32 constants of the same meaning; the native calls read them as raw
    /// numbers, so they must match.
    /// </summary>
    private const uint MaximumAllowed = 0x02000000;
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    private const uint CreateUnicodeEnvironment = 0x00000400;
    private const uint CreateNewConsole = 0x00000010;
    private const uint StartfUseShowWindow = 0x00000001;
    private const short SwHide = 0;
    private const short SwShow = 5;
    /// <summary>
    /// The only return of WaitForSingleObject that is told apart; a signalled process and a failed
    /// wait are both treated as ended.
    /// </summary>
    private const uint WaitTimeout = 0x102;

    /// <summary>
    /// PROCESS_INFORMATION of a started program.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ProcessInformation
    {
        /// <summary>
        /// Sequential layout must keep the native field order, because the marshaller copies the
        /// fields by position.
        /// </summary>
        public IntPtr hProcess;
        public IntPtr hThread;
        public uint dwProcessId;
        public uint dwThreadId;
    }

    /// <summary>
    /// CharSet.Unicode marshals the string fields as UTF-16 pointers, which matches the wide
    /// CreateProcessAsUserW. The cb field gives the native side the struct's size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string lpReserved;
        public string lpDesktop;
        public string lpTitle;
        public uint dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    /// <summary>
    /// Starts appPath with the command line (which follows the program's name, e.g. " --updater
    /// progress") in the console user's session; null when nobody is logged on or it fails.
    /// </summary>
    public static ProcessInformation? StartProcessAsCurrentUser(string appPath, string cmdLine = null, string workDir = null, bool hidden = false)
    {
        // WTSQueryUserToken fails when nobody is logged on at the physical console. SetLastError
        // on the imports lets GetLastWin32Error read the cause.
        if (!WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out var userToken))
        {
            Log.Error($"No user token of the console session: error {Marshal.GetLastWin32Error()}.");
            return null;
        }

        // These start at zero so the finally block can tell which of them were created.
        var primaryToken = IntPtr.Zero;
        var environment = IntPtr.Zero;
        try
        {
            // CreateProcessAsUser needs a primary token, hence the duplicate. The || stops after a
            // failed duplication, so no environment is built. inherit=false builds the environment
            // from the user's profile alone, without the service's variables.
            if (!DuplicateTokenEx(userToken, MaximumAllowed, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primaryToken)
                || !CreateEnvironmentBlock(out environment, primaryToken, false))
            {
                Log.Error($"No primary token or environment of the console user: error {Marshal.GetLastWin32Error()}.");
                return null;
            }

            // The desktop named here is the interactive window station's default desktop, the one
            // the logged-on user sees. StartfUseShowWindow makes wShowWindow take effect.
            var startupInfo = new StartupInfo
            {
                cb = Marshal.SizeOf<StartupInfo>(),
                lpDesktop = "winsta0\\default",
                dwFlags = StartfUseShowWindow,
                wShowWindow = hidden ? SwHide : SwShow
            };
            // The command line goes in a StringBuilder because the wide API may write into that
            // buffer. CreateUnicodeEnvironment is needed because the block is UTF-16. Flags: shown
            // gives 0x400 | 0x10 = 0x410; hidden gives 0x400, with no console of its own.
            if (!CreateProcessAsUser(primaryToken, appPath, cmdLine == null ? null : new StringBuilder(cmdLine), IntPtr.Zero, IntPtr.Zero, false,
                                     CreateUnicodeEnvironment | (hidden ? 0 : CreateNewConsole), environment, workDir, ref startupInfo,
                                     out var processInformation))
            {
                Log.Error($"'{appPath}' could not be started as the console user: error {Marshal.GetLastWin32Error()}.");
                return null;
            }

            // Nothing uses the thread handle, so only hProcess is left for the caller to close.
            CloseHandle(processInformation.hThread);
            return processInformation;
        }
        finally
        {
            // This runs on every return, including success; the tokens and environment are only
            // needed during the CreateProcessAsUser call.
            if (environment != IntPtr.Zero)
            {
                DestroyEnvironmentBlock(environment);
            }

            if (primaryToken != IntPtr.Zero)
            {
                CloseHandle(primaryToken);
            }

            // userToken is always valid here, because its failure returned before the try.
            CloseHandle(userToken);
        }
    }

    /// <summary>
    /// The started program; throws when none was started.
    /// </summary>
    public static Process GetProcess(this ProcessInformation? processInformation)
    {
        // On null, .Value throws InvalidOperationException. GetProcessById throws once the program
        // has exited.
        return Process.GetProcessById((int)processInformation!.Value.dwProcessId);
    }

    /// <summary>
    /// Waits at most timeoutMs for the started program to end, then lets go of its handle; throws
    /// when none was started, as its callers take a failed start.
    /// </summary>
    public static void WaitForProcess(ProcessInformation? processInformation, int timeoutMs)
    {
        var started = processInformation ?? throw new InvalidOperationException("No program was started as the console user.");
        // Casting to uint turns -1 into 0xFFFFFFFF (INFINITE), so -1 waits without a limit.
        if (WaitForSingleObject(started.hProcess, (uint)timeoutMs) == WaitTimeout)
        {
            Log.Warn($"Process {started.dwProcessId} still runs after {timeoutMs} ms.");
        }

        // The handle is closed even after a timeout. The program keeps running, but it can no
        // longer be waited for or ended through this value.
        CloseHandle(started.hProcess);
    }

    /// <summary>
    /// Ends the started program, if any, and lets go of its handle.
    /// </summary>
    public static void TerminateProcess(this ProcessInformation? processInformation)
    {
        if (processInformation is { } started)
        {
            // Exit code 1. The call's result is ignored, and the handle is closed either way.
            NativeTerminateProcess(started.hProcess, 1);
            CloseHandle(started.hProcess);
        }
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes, int impersonationLevel,
                                                int tokenType, out IntPtr newToken);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    /// <summary>
    /// The explicit W entry point makes the Unicode strings and StartupInfo line up with the wide
    /// API.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateProcessAsUserW")]
    private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, StringBuilder commandLine, IntPtr processAttributes,
                                                   IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment,
                                                   string currentDirectory, ref StartupInfo startupInfo, out ProcessInformation processInformation);

    /// <summary>
    /// This is renamed so it does not clash with the TerminateProcess extension method above.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "TerminateProcess")]
    private static extern bool NativeTerminateProcess(IntPtr process, uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
