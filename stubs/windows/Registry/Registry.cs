// Stand-in for Microsoft.Win32.Registry (the registry's base keys) on a host without a registry:
// the base keys of the stand-in RegistryKey store.
namespace Microsoft.Win32;

public static class Registry
{
    public static readonly RegistryKey ClassesRoot = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default);
    public static readonly RegistryKey CurrentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
}
