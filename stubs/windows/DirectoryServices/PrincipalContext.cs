// Stand-in for System.DirectoryServices.AccountManagement.PrincipalContext (Active Directory), which
// works on Windows only: a domain's context connects to the host its DNS name resolves to, as a domain
// controller is found by the domain's name; it throws when the name does not resolve.
using System.Net;

namespace System.DirectoryServices.AccountManagement;

public enum ContextType
{
    Domain = 1
}

public class PrincipalContext : IDisposable
{
    public PrincipalContext(ContextType contextType, string name)
    {
        ConnectedServer = Dns.GetHostEntry(name).HostName;
    }

    public string ConnectedServer { get; }

    public void Dispose()
    {
    }
}
