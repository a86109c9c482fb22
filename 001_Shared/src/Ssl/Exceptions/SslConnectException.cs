/*
 * An IOException for SSL connection failures, carrying the caller's message.
 */
using System.IO;

namespace Shared.Ssl.Exceptions;

public class SslConnectException : IOException
{
    public SslConnectException(string message) : base(message) { }
}
