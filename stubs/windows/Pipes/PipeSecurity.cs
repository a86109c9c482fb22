// Stand-in for System.IO.Pipes.PipeSecurity (a pipe's Windows ACL) on a host without ACLs: the
// rules are not enforced.
namespace System.IO.Pipes;

public sealed class PipeSecurity
{
    public void AddAccessRule(PipeAccessRule rule)
    {
    }
}
