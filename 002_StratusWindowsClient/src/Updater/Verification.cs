/*
 * Decides whether an installer file may run. The file must carry a certificate, pass the
 * embedded-signature check in WinTrust, and have a certificate that matches one pinned certificate
 * by both thumbprint and simple name. VerifyCert reads, logs and signature-checks the file, then
 * hands its certificate to IsCertValid, which compares it with CertificateList. No state changes
 * between calls, and the pinned list is only read.
 */
using System.Security.Cryptography.X509Certificates;
using Shared.Cryptography;
using Shared.Debug;

namespace Stratus.WindowsClient.Updater;

public static class Verification
{
    /// <summary>
    /// Pinned signing certificates, stored as Base64 text with embedded newlines. The list holds
    /// two entries. A file signed with any other certificate, including a renewal of one of these,
    /// fails until that certificate's text is added here.
    /// </summary>
    private static readonly List<string> CertificateList = new()
    {
        "MIIHfjCCBWagAwIBAgIQD8g+glo/NhENFZBdOtN0FTANBgkqhkiG9w0BAQsFADBp\nMQswCQYDVQQGEwJVUzEXMBUGA1UEChMORGlnaUNlcnQsIEluYy4xQTA/BgNVBAMT\nOERpZ2lDZXJ0IFRydXN0ZWQgRzQgQ29kZSBTaWduaW5nIFJTQTQwOTYgU0hBMzg0\nIDIwMjEgQ0ExMB4XDTIyMDIxODAwMDAwMFoXDTI1MDIxOTIzNTk1OVowgYIxCzAJ\nBgNVBAYTAlVTMRAwDgYDVQQIEwdGbG9yaWRhMRUwEwYDVQQHEwxDb3JhbCBHYWJs\nZXMxJDAiBgNVBAoTG0FwcGdhdGUgQ3liZXJzZWN1cml0eSwgSU5DLjEkMCIGA1UE\nAxMbQXBwZ2F0ZSBDeWJlcnNlY3VyaXR5LCBJTkMuMIICIjANBgkqhkiG9w0BAQEF\nAAOCAg8AMIICCgKCAgEAr98HLU071Fch5KoqZ9CqCg+uIozxE3ggEsLwFKk4zi0+\nRuf0hj8YX0ZwLeBgMgW8MiogKcygy0ij7Yyi3Rt6qkykHJb0X1R26l/+QZB7wMcC\nEAQg8IWXPJmHr3npzEaBiG1nO06F5f8/j8dUo62uUQbg3GIpJuNkcCQP7ea59mqY\nBrxKNXQjfSlAI8no+C/L2xUVTYuZ9Knk1TAGZa9ee5oLtJIlve6/60eK1bOJWTrK\nIk0wI1mIi9FhxTqNnLHSEIdgEl9UPRsUH3zPFettNA01gHJJYxOZCIrA3gO/SSvg\n91r2bUMlx9sUY/1Xzzo/FIPP05ZAWasx4zLkIj8wWdbjg2ayc5mGAwO5YTl2OOFb\nSaJ/AIu6+ISe9lto4AZzEjL2vmYgAmxar7FuiiNqEuNKY2pdVXnECio0rNd8SBOG\nT0m5J7Zv+BYqNQdAszR/dfs0ajT4gn6Ca1BuxaJxCGO25TFLHGeWWczliWryPKqG\nyqNk59DLf1bluHDYRUWKjK0AbC7evQ5G+d5lxHGFO8w1rN0hoA5lMgrQB2XnXwxu\nmFHCC3KkhstpxikV3sLZGm1cKkqIjaTq3Du15z6LM4MtQ9Mcwa+TdR4ZS9mkvSK3\nnjk18cE5ieag7fjzrKMxMBMxhydS67/FZ5/rPDwwiTmNuJjx4DoZ1b9H/vuioXkC\nAwEAAaOCAgYwggICMB8GA1UdIwQYMBaAFGg34Ou2O/hfEYb7/mF7CIhl9E5CMB0G\nA1UdDgQWBBSF9d9yZVmO3bUMuDJKpnx9oi6NmDAOBgNVHQ8BAf8EBAMCB4AwEwYD\nVR0lBAwwCgYIKwYBBQUHAwMwgbUGA1UdHwSBrTCBqjBToFGgT4ZNaHR0cDovL2Ny\nbDMuZGlnaWNlcnQuY29tL0RpZ2lDZXJ0VHJ1c3RlZEc0Q29kZVNpZ25pbmdSU0E0\nMDk2U0hBMzg0MjAyMUNBMS5jcmwwU6BRoE+GTWh0dHA6Ly9jcmw0LmRpZ2ljZXJ0\nLmNvbS9EaWdpQ2VydFRydXN0ZWRHNENvZGVTaWduaW5nUlNBNDA5NlNIQTM4NDIw\nMjFDQTEuY3JsMD4GA1UdIAQ3MDUwMwYGZ4EMAQQBMCkwJwYIKwYBBQUHAgEWG2h0\ndHA6Ly93d3cuZGlnaWNlcnQuY29tL0NQUzCBlAYIKwYBBQUHAQEEgYcwgYQwJAYI\nKwYBBQUHMAGGGGh0dHA6Ly9vY3NwLmRpZ2ljZXJ0LmNvbTBcBggrBgEFBQcwAoZQ\naHR0cDovL2NhY2VydHMuZGlnaWNlcnQuY29tL0RpZ2lDZXJ0VHJ1c3RlZEc0Q29k\nZVNpZ25pbmdSU0E0MDk2U0hBMzg0MjAyMUNBMS5jcnQwDAYDVR0TAQH/BAIwADAN\nBgkqhkiG9w0BAQsFAAOCAgEAgT9kBSWsNnCCpAwwxAuJe4NVfgp25wC5+6tiByfz\nYrACo4MhElXTc0msKFhzyJDyAHgdRORqNpBATenYOWYF/+cU0OX9MJ9YJ4AesDjG\nISyJHsN8BdQJlUv75CeelKo0OPSqhXojn1+NR0vy1QRaOln67O66gkiE2lrvYw0Z\nuo0NSvnDF8F9FUHB/7sWco+pe84FwqR6ZeyOd7L0ncHwRFIOfmUMnVEaLST3/za1\nIoR1kjNH8UtlzTAYLv112XnvNLX/WnwBxTh0gMBQHWEla/l2gqvRlfVcHeeJX2SX\nTDvP+GYtOv0e67dChXsuMbG49FlvN7/lUb9i4p5hQiIOIZWOo8IBUmrGxeqqBpmL\nnFFcpPjQBEp8FViawBMpRFXiNdMaqJ+R4b5aJuH4I4zjMze3OigK2uAfSfGWkG2Y\n8fMlRBoCPNyrR4YEyX6+KGHoxpgHzPOwyh61DvLsJwD85gVXi62+RdZuX6+HdDPP\nw4bo+mBXcj55OtCuJaDVUJULpLgnK3f+Pdi11s7rgmR1KVAFsg8XKAY44Ze/L1eu\nXbMMyVgC+XX79cudXuwQL4iJpfOFOLJ7UNMZK0fnCtXxncKtD4OBMn3AujW9Ottj\n++ggM3OwMshjUkFbne/78DJkq3dcjdu3R/ckkanjCz6LzMOS6MtdIoxGC1GkADIY\n3GA=",
        "MIIG+zCCBOOgAwIBAgIQCvKGDKMFrMGYJVSeTC2+IDANBgkqhkiG9w0BAQsFADBp\nMQswCQYDVQQGEwJVUzEXMBUGA1UEChMORGlnaUNlcnQsIEluYy4xQTA/BgNVBAMT\nOERpZ2lDZXJ0IFRydXN0ZWQgRzQgQ29kZSBTaWduaW5nIFJTQTQwOTYgU0hBMzg0\nIDIwMjEgQ0ExMB4XDTI0MDIyMzAwMDAwMFoXDTI3MDIyMjIzNTk1OVowgYIxCzAJ\nBgNVBAYTAlVTMRAwDgYDVQQIEwdGbG9yaWRhMRUwEwYDVQQHEwxDb3JhbCBHYWJs\nZXMxJDAiBgNVBAoTG0FwcGdhdGUgQ3liZXJzZWN1cml0eSwgSU5DLjEkMCIGA1UE\nAxMbQXBwZ2F0ZSBDeWJlcnNlY3VyaXR5LCBJTkMuMIIBojANBgkqhkiG9w0BAQEF\nAAOCAY8AMIIBigKCAYEApiMNy6mighs8lTlDkStZTnB9Dhf+/chpT/gOd2sYbpfn\nDWGxFBKeD0ZyQgpud0FUnXvVutjv/DXIhtQx/YzYTPrR6I/KHKCwDyFOguaccDPU\nmFCrsV5jJm1j2fWfI+fvbeFGbVoTgrXFJIK6Xm86xmyCGe9wDxtnrhU8P8bkr/sB\njGLdWtj+wyhbwIa6d3S7sJ+slsbKNtWPejJzbdTlEtvWdSp9rBQDjud4zwVjM8iw\nhZZebnsiNWZkrc2dfk0WDl+EUDnmIbMNCF4VqW0fXC6jthReN+Az7GuPwV85CUPE\nniK/Da4q9dILh1OfcvyLTt9hqsrK3KZeN/1oa4eE0JVs64PjrqsN8Dips1pEUTmB\nIJ3SFAAtvKhoSAV0Ba3e51IHxWuiwaXTWc1mbzUljOcgQ3CjoOQt0MEumUI1fO18\nK33BQRXk/IYnA9KOWWIRPCBHPKv2zAx0uAFZQZZQWqs7CtCDB6ayOX/NXhDDS9us\nqPQkYdZ8dwBbO1ts3aERAgMBAAGjggIDMIIB/zAfBgNVHSMEGDAWgBRoN+Drtjv4\nXxGG+/5hewiIZfROQjAdBgNVHQ4EFgQUY4A+i3H+EwRLlcuPP280hgFCrSQwPgYD\nVR0gBDcwNTAzBgZngQwBBAEwKTAnBggrBgEFBQcCARYbaHR0cDovL3d3dy5kaWdp\nY2VydC5jb20vQ1BTMA4GA1UdDwEB/wQEAwIHgDATBgNVHSUEDDAKBggrBgEFBQcD\nAzCBtQYDVR0fBIGtMIGqMFOgUaBPhk1odHRwOi8vY3JsMy5kaWdpY2VydC5jb20v\nRGlnaUNlcnRUcnVzdGVkRzRDb2RlU2lnbmluZ1JTQTQwOTZTSEEzODQyMDIxQ0Ex\nLmNybDBToFGgT4ZNaHR0cDovL2NybDQuZGlnaWNlcnQuY29tL0RpZ2lDZXJ0VHJ1\nc3RlZEc0Q29kZVNpZ25pbmdSU0E0MDk2U0hBMzg0MjAyMUNBMS5jcmwwgZQGCCsG\nAQUFBwEBBIGHMIGEMCQGCCsGAQUFBzABhhhodHRwOi8vb2NzcC5kaWdpY2VydC5j\nb20wXAYIKwYBBQUHMAKGUGh0dHA6Ly9jYWNlcnRzLmRpZ2ljZXJ0LmNvbS9EaWdp\nQ2VydFRydXN0ZWRHNENvZGVTaWduaW5nUlNBNDA5NlNIQTM4NDIwMjFDQTEuY3J0\nMAkGA1UdEwQCMAAwDQYJKoZIhvcNAQELBQADggIBABCuB6GuSMSh1SWaDzjxhlvL\neuLPnIzAvTNXkO3IgNj3+Kq/+6sDeEOnS+BogjB1HwNkQpGh1NZAO7+xmuwWtekt\nX1m1SI1b5rpJV3IVQn3B9lWbocnr67jlUnEnrEk+GWntpi+3QUS7QCt0+bydRNgN\nXo+WLXwfmFvro1q9uS+k/4RenvH0BxUt6u/WDPSz4cgNj/5rkeQQ3RksO/He41n8\nJf2LZ4hbMkKLFuW+KTq1dm48JgQHRvASw+jH+qsAWpU6VTAypElNqmFtFVfD5qty\nNqlXG8ZRVm7di8TLV5/GpGsnPRTTy72ZKn5EXQHm/5HbzOoct5IjcHHEbf9xl08/\ncS9hbtFtmaKZYOVjLm4eSLxXEZS3IsyMfUslGbBWcFlwHZ/otk9+AKw9Twr5GPIp\nYDwzpGRR+MW+KWeWuMEDYKTrhq9Pz1mKdksdbLPuX/g2chzFkIpdBT0cDwynXSco\n/u4d/wz6d/sdTXRxMLlCRCi/v7sGcPs3hepLX5dawi1UDSmo1szmzfm9GGOySRpd\ni3zgTWblm2lVP0GO+lWcOmgjAXeqVKfznW00d8jjGEtwpPBja+VLUaN2HEXah9zl\ndG5svviy/ScelYH2Zw4+0nkwHQx0H1q3JieJZhWWq6ufJIcj8AKhu/O1YLDCozUO\n/hw+I3vp6ei0xI+Evu//",
    };

    /// <summary>
    /// Returns true only when every check passes. The path is used twice: once to read the
    /// certificate and once for the signature check.
    /// </summary>
    public static bool VerifyCert(string path)
    {
        Log.Info($"Verifying certificate of '{path}'.");
        var x509 = path.GetAppCertificate();
        // A null result is logged at Info level and counts as a failed verification, so the
        // signature check never runs for such a file.
        if (x509 is null)
        {
            Log.Info("Couldn't find any certificate on file.");
            return false;
        }

        Log.Debug($"Certificate: {x509}");
        // The logged thumbprint comes from GetSha256Thumbprint, while IsCertValid compares the
        // Thumbprint property, so this logged value is not the one the match uses.
        Log.Info($"Certificate Thumbprint: {x509.GetSha256Thumbprint()}");
        Log.Info($"Certificate SimpleName: {x509.GetSimpleName()}");

        // The && short-circuits: when the embedded signature fails, the certificate is never
        // compared with the pinned list.
        return WinTrust.VerifyEmbeddedSignature(path) && IsCertValid(x509);
    }

    /// <summary>
    /// Returns true at the first pinned certificate that passes both checks. Every call parses each
    /// entry again, because nothing is cached.
    /// </summary>
    private static bool IsCertValid(X509Certificate2 cert)
    {
        foreach (var certificate in CertificateList)
        {
            // The Base64 text goes to the constructor as UTF-8 bytes and is not decoded first.
            var x509Authentic = new X509Certificate2(System.Text.Encoding.UTF8.GetBytes(certificate));

            // Certificates could be issued for a different App name (in case Evsatix got a new name). We must check for thumbprint and Simple Name
            if (x509Authentic.Thumbprint == cert.Thumbprint && x509Authentic.GetSimpleName() == cert.GetSimpleName())
            {
                return true;
            }
        }

        // Reached when no entry matches, including when the list is empty.
        return false;
    }
}
