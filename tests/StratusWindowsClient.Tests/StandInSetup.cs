using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace StratusWindowsClient.Tests;

/// <summary>
/// Points the managed Windows stand-ins, and the programs the tests start, at a fresh state folder
/// before any test runs; the folder goes when the tests end.
/// </summary>
internal static class StandInSetup
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        var folder = Path.Combine(Path.GetTempPath(), "stratus-tests-" + Guid.NewGuid().ToString("N"));
        // Created now: .NET takes a LocalApplicationData folder that does not exist as none.
        Directory.CreateDirectory(folder);
        SetEnvironment("WINDOWS_STANDIN_DIR", folder);
        // Logs and profiles (LocalApplicationData) go there too, also those of the programs a service starts as the user.
        SetEnvironment("XDG_DATA_HOME", folder);
        // The programs the client starts (powershell.exe, cscript, ...) are the stand-ins of stubs/windows/tools.
        var tools = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(tools, "stubs", "windows", "tools")))
        {
            tools = Path.GetDirectoryName(tools.TrimEnd(Path.DirectorySeparatorChar))!;
        }

        Environment.SetEnvironmentVariable("PATH", Path.Combine(tools, "stubs", "windows", "tools") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        };
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    /// <summary>
    /// For the runtime and the programs it starts, and for the native stand-ins (libshim's security key,
    /// advapi32's process start as the user), which read the process environment that the runtime leaves alone.
    /// </summary>
    internal static void SetEnvironment(string name, string value)
    {
        Environment.SetEnvironmentVariable(name, value);
        setenv(name, value, 1);
    }

    /// <summary>
    /// Wipes the storage and the profiles an earlier test stored in the files all tests share, so that
    /// no earlier Controller's profile is selected first.
    /// </summary>
    internal static void WipeWithProfiles(this Stratus.WindowsClient.SettingsManagement.SecureStorage storage)
    {
        storage.Wipe();
        storage.FetchProfileIds().ForEach(storage.RemoveProfile);
    }

    /// <summary>
    /// Polls until the condition holds; fails after 30 s, naming what was awaited.
    /// </summary>
    internal static void WaitFor(Func<bool> condition, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, $"Timed out waiting for {what}.");
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Polls until read gives a value; throws TimeoutException after 20 s.
    /// </summary>
    internal static T WaitFor<T>(Func<T> read) where T : class
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        T value;
        while ((value = read()) == null && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(50);
        }

        return value ?? throw new TimeoutException();
    }
}
