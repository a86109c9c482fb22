/*
 * Provides an ICommunication over a TLS connection run by the native shim library, which this
 * class addresses through a numeric handle. Connect works out the target address, enables SPA when
 * a key is configured, and obtains the handle. Send and Read pass bytes through that handle; on
 * failure they log the native error, disconnect and throw SslConnectException. A handle of zero
 * means not connected, and Dispose resets it to zero, so Send and Read throw until Connect
 * succeeds again. Only the synchronous methods work; SendAsync and ReadAsync throw
 * NotSupportedException.
 */
using System.Text;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Ssl.Exceptions;
using Shared.Utility.Url;
using Shared.Vpn;

namespace Shared.Ssl;

public class SslSocket : ICommunication
{
    private readonly Uri _url;
    private readonly string _validationCertificate;
    private readonly SpaConfig _spa;
    private readonly int _timeout;
    private readonly string _overrideSrcIp;
    private readonly string _debugName;

    /// <summary>
    /// Native connection handle. Zero means no connection, and Connect, Send, Read and Dispose all
    /// check it.
    /// </summary>
    private uint _czHandle;
    /// <summary>
    /// Set on a successful Connect; LogErrorMaybe measures a failure's age from it.
    /// </summary>
    private DateTime _connectionTime;

    public SslSocket(Uri url,
        string validationCertificate,
        SpaConfig spa,
        string overrideSrcIp = null,
        int? timeout = null,
        string debugName = "")
    {
        _debugName = debugName;
        _url = url;
        _validationCertificate = validationCertificate;
        _spa = spa;
        _overrideSrcIp = overrideSrcIp;
        // Passed unchanged to the native connect, write and read calls; defaults to 10 when no
        // timeout is given.
        _timeout = timeout ?? 10;
    }

    public void Connect(string ipAddress = null)
    {
        if (_czHandle != 0)
        {
            Log.Debug($"{DebugInformation()} : Connect: Connecting on a already used czHandle");
            throw new InvalidOperationException("There is already existing handle.");
        }

        var dnsName = "";
        var ipAddressToConnectTo = _url.Host;
        // An address given by the caller skips the lookup; otherwise UrlLookup supplies the host,
        // and a null result means resolution failed.
        var hostToLookup = ipAddress ?? UrlLookup.Lookup(_url)?.Host;
        if (hostToLookup == null)
        {
            throw new DnsNotResolvedException("Failed to resolve hostname.");
        }

        // A colon marks an IPv6 literal. Bracketing it matches the form Uri.Host uses for IPv6, so
        // the comparison below treats an unchanged address as equal.
        if (hostToLookup.Contains(':'))
        {
            hostToLookup = "[" + hostToLookup + "]";
        }

        if (hostToLookup != _url.Host)
        {

            if (!_url.Host.Contains(':') && !System.Net.IPAddress.TryParse(_url.Host, out _))
            {
                dnsName = _url.Host;
            }

            ipAddressToConnectTo = hostToLookup;
        }

        // Brackets are removed before the address goes to the native connect, so IPv6 is passed
        // bare; e.g. [::1] becomes ::1.
        ipAddressToConnectTo = ipAddressToConnectTo.Replace("[", "").Replace("]", "");

        Log.Info($"Trying to connect '{dnsName}/{ipAddressToConnectTo}' with SPA key name '{_spa?.Name}'.");

        // A configured SPA key selects mode udp-tcp; without one the mode is none.
        var spaMode = _spa != null ? "udp-tcp" : "none";

        // The URL host serves as the id. No client certificate, tunnel or DTLS is requested.
        _czHandle = SslWrapper.shim_connect(
            _url.Host,
            dnsName,
            ipAddressToConnectTo,
            _url.Port,
            _timeout,
            tunnel: false,
            dtls: false,
            clientP12: null,
            caCertificate: _validationCertificate,
            spaMode: spaMode,
            spaName: _spa?.Name,
            spaKey: _spa?.Key,
            overrideSrcIp: _overrideSrcIp,
            clientVersion: null,
            out var vpnDriverError);

        // Zero signals failure; the native error code is turned into the exception that is thrown.
        if (_czHandle == 0)
        {
            Log.Info($"{DebugInformation()} : Connection failed. {vpnDriverError.ToLogString()}");
            throw vpnDriverError.VpnErrorCode.ToException();
        }

        Log.Debug($"{DebugInformation()} : Connect: Connected {_debugName}");

        _connectionTime = DateTime.Now;
    }

    public void Send(byte[] data)
    {
        if (_czHandle == 0)
        {
            Log.Debug($"{DebugInformation()} : Send: Tried to send on a closed socket");
            throw new SslConnectException("Socket is not connected.");
        }

        if (Log.IsDumpEnabled)
        {
            var dataString = BufferAsString(data);
            Log.Dump($"{DebugInformation()} : Send: octetCount {data.Length}, data: '{dataString}'");
        }

        var octetsWritten = SslWrapper.shim_write(_czHandle, data, data.Length, _timeout);
        // The caller's buffer is zeroed right after the write, so callers must not rely on its
        // contents after Send; the length check below still works because clearing keeps the
        // length.
        Array.Clear(data, 0, data.Length);
        if (octetsWritten != data.Length)
        {
            // Reads the native error while the handle is still valid, before Dispose releases it.
            SslWrapper.shim_get_last_error(_czHandle, out var localError);
            LogErrorMaybe($"{DebugInformation()}: Send failed. Bytes written '{octetsWritten}' is not equal to '{data.Length}'. {localError.ToLogString()}");
            Dispose();
            throw new SslConnectException(I18NHelper.Localize("Exception.ConnectionFail"));
        }
    }

    public Task SendAsync(byte[] data)
    {
        throw new NotSupportedException();
    }

    private static bool IsPrintableString(string str)
    {
        foreach (var c in str)
        {
            // Newline and carriage return are allowed; any other control character makes the text
            // count as binary.
            if (char.IsControl(c) && c != '\n' && c != '\r')
            {
                return false;
            }
        }
        return true;
    }

    private static string BufferAsString(byte[] receivedBuffer)
    {
        var receivedString = Encoding.UTF8.GetString(receivedBuffer, 0, receivedBuffer.Length);
        if (IsPrintableString(receivedString))
        {
            return receivedString;
        }

        // Binary data is logged as Base64 so that the dump stays printable.
        return Convert.ToBase64String(receivedBuffer);
    }

    public byte[] Read(int extraTimeout = 0)
    {
        if (_czHandle == 0)
        {
            Log.Debug($"{DebugInformation()} : Read: Tried to read on a closed socket.");
            throw new SslConnectException("Socket is not connected.");
        }

        const int bufferSize = 16 * 1024;
        var buffer = new byte[bufferSize];
        // extraTimeout extends the wait for this read only; e.g. _timeout 10 plus extraTimeout 5
        // passes 15.
        var octetsRead = SslWrapper.shim_read(_czHandle, buffer, buffer.Length, _timeout + extraTimeout);
        if (octetsRead > 0)
        {
            var receivedBuffer = new byte[octetsRead];
            Array.Copy(buffer, receivedBuffer, octetsRead);
            // The work buffer is cleared once its bytes are copied out, so the received data
            // remains only in the returned array.
            Array.Clear(buffer, 0, buffer.Length);
            if (Log.IsDumpEnabled)
            {
                var receivedString = BufferAsString(receivedBuffer);
                Log.Dump($"{DebugInformation()} : Read: octetCount {octetsRead}, data: '{receivedString}'");
            }
            return receivedBuffer;
        }
        
        // Any result of zero or less ends here: the native error is logged, the connection is
        // closed and the read fails.
        SslWrapper.shim_get_last_error(_czHandle, out var localError);
        LogErrorMaybe(DebugInformation() + ": Read failed: '" + localError.ToLogString() + "'");
        Dispose();
        throw new SslConnectException(I18NHelper.Localize("Exception.ConnectionFail"));
    }

    public Task<byte[]> ReadAsync()
    {
        throw new NotSupportedException();
    }

    private string DebugInformation()
    {
        var threadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
        return $"{_debugName} {PrintAddress()} H{_czHandle} [[{threadId}]]";
    }

    /// <summary>
    /// Serializes Dispose so that concurrent failure paths disconnect the native handle only once.
    /// </summary>
    private readonly object _disposeLock = new();
    public void Dispose()
    {
        lock (_disposeLock)
        {
            if (_czHandle != 0)
            {
                Log.Debug($"{DebugInformation()} : Dispose {_debugName}");
                SslWrapper.shim_disconnect(_czHandle);
                _czHandle = 0;
            }
        }
    }

    private string PrintAddress()
    {
        var address = "";
        if (_url != null)
        {
            address = address + " (" + _url.Host + ":" + _url.Port + ")";
        }
        return address;
    }
    
    private void LogErrorMaybe(string error)
    {
        // Failures within 10 seconds of connecting log at Info and later ones at Debug. If Connect
        // never succeeded, _connectionTime is DateTime.MinValue, so the message goes to Debug.
        if (_connectionTime < DateTime.Now.Subtract(new TimeSpan(0,0,0,10)))
        {
            Log.Debug(error);
            return;
        }
        Log.Info(error);
    }
}
