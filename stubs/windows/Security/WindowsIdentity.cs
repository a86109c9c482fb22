// Stand-in for System.Security.Principal.WindowsIdentity on a host without Windows accounts: the
// identity is the user the process runs as, named "DOMAIN\user" as on Windows.
namespace System.Security.Principal;

public class WindowsIdentity : IDisposable
{
    private WindowsIdentity(string name)
    {
        Name = name;
    }

    public string Name { get; }

    public static WindowsIdentity GetCurrent() => new($"{Environment.UserDomainName}\\{Environment.UserName}");

    public void Dispose()
    {
    }
}
