// Stand-in (Linux host) for the Windows user profile: Windows makes every account's local application
// data folder (%LOCALAPPDATA%) at its first logon, so a program always finds it. .NET here names that
// folder only once it exists (else ""), and the user's settings file would have no path at the first
// start; so the program makes it as it starts, as the account's first logon would have.
using System.Runtime.CompilerServices;

namespace StandIn.Windows;

internal static class UserProfile
{
    [ModuleInitializer]
    internal static void CreateLocalApplicationData()
    {
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
    }
}
