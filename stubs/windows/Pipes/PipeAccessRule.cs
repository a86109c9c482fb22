// Stand-in for System.IO.Pipes.PipeAccessRule (a Windows ACL entry) on a host without ACLs; it
// takes the stand-in SecurityIdentifier. Rules are not enforced.
using System.Security.AccessControl;
using System.Security.Principal;

namespace System.IO.Pipes;

public sealed class PipeAccessRule
{
    public PipeAccessRule(SecurityIdentifier identity, PipeAccessRights rights, AccessControlType type)
    {
    }
}
