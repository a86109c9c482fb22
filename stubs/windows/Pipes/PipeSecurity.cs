// Stand-in for System.IO.Pipes.PipeSecurity (a pipe's Windows ACL) on a host without ACLs: the
// rules are kept, not enforced.
namespace System.IO.Pipes;

public sealed class PipeSecurity
{
    public List<PipeAccessRule> Rules { get; } = new();

    public void AddAccessRule(PipeAccessRule rule) => Rules.Add(rule);
}
