// Stand-in for System.IO.Pipes.NamedPipeServerStreamAcl on a host without ACLs: the pipe is a
// plain NamedPipeServerStream (a Unix domain socket here) and the security is not applied.
namespace System.IO.Pipes;

public static class NamedPipeServerStreamAcl
{
    public static NamedPipeServerStream Create(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
                                               PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize,
                                               int outBufferSize, PipeSecurity pipeSecurity,
                                               HandleInheritability inheritability = HandleInheritability.None,
                                               PipeAccessRights additionalAccessRights = default)
    {
        return new NamedPipeServerStream(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options,
                                         inBufferSize, outBufferSize);
    }
}
