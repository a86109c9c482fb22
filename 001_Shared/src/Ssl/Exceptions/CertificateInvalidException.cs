/*
 * An IOException with a localized invalid-certificate message that also carries a CA flag chosen
 * by the caller.
 */
using System.IO;
using Shared.Client.Resources;

namespace Shared.Ssl.Exceptions;

public class CertificateInvalidException : IOException
{
    public CertificateInvalidException(bool ca = false) : base(I18NHelper.Localize("Exception.InvalidCert"))
    {
        CA = ca;
    }

    public bool CA { get; }
}
