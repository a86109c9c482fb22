/*
 * An IOException raised when a host name cannot be resolved, carrying the caller's message.
 */
using System.IO;

namespace Shared.Ssl.Exceptions;

public class DnsNotResolvedException : IOException
{
    public DnsNotResolvedException(string message) : base(message) { }
}
