/*
 * Checks that RestFetcher sends several requests over one kept-alive connection and maps each
 * answer to a result or an exception. Serve accepts a single connection and, for each canned
 * answer, buffers bytes until the blank line ending the head, then reads Content-Length more bytes
 * of body. It records exactly that request, keeps any surplus bytes for the next request, and
 * writes the answer. The test then compares the recorded request text and the outcomes of five
 * fetches in order.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Http.Exceptions;
using Shared.Ssl;

namespace StratusWindowsClient.Tests;

public class RestFetcherTests
{
    /// <summary>
    /// Serves one connection: for each request it reads head and body, records them and writes the
    /// next canned answer.
    /// </summary>
    private static async Task<List<string>> Serve(TcpListener listener, params string[] answers)
    {
        var requests = new List<string>();
        using var client = await listener.AcceptTcpClientAsync();
        var stream = client.GetStream();
        var received = new List<byte>();
        var buffer = new byte[4096];
        foreach (var answer in answers)
        {
            string head;
            int headEnd;
            // The whole buffer is decoded again after every read until the blank line appears;
            // headEnd is the index where it starts.
            while ((headEnd = (head = Encoding.UTF8.GetString(received.ToArray())).IndexOf("\r\n\r\n", StringComparison.Ordinal)) < 0)
            {
                received.AddRange(buffer[..await stream.ReadAsync(buffer)]);
            }

            // A head without Content-Length gives 0; l[15..] drops the 15 characters of
            // "Content-Length:", and int.Parse accepts the leading space.
            var length = head[..headEnd].Split("\r\n").Where(l => l.StartsWith("Content-Length:")).Select(l => int.Parse(l[15..])).FirstOrDefault();
            // The 4 covers the blank line itself; for example a head ending at 100 with a 17-byte
            // body needs 121 bytes.
            while (received.Count < headEnd + 4 + length)
            {
                received.AddRange(buffer[..await stream.ReadAsync(buffer)]);
            }

            requests.Add(Encoding.UTF8.GetString(received.ToArray(), 0, headEnd + 4 + length));
            // Removing only this request keeps bytes of a pipelined next request for the next
            // round.
            received.RemoveRange(0, headEnd + 4 + length);
            await stream.WriteAsync(Encoding.UTF8.GetBytes(answer));
        }

        return requests;
    }

    [Fact]
    public async Task RequestsAndAnswersKeepOneConnection()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var server = Serve(listener,
            "HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n7\r\n{\"certi\r\ne\r\nficate\":\"cé\"}\r\n0\r\n\r\n",
            "HTTP/1.1 200 OK\r\nContent-Length: 0\r\n\r\n",
            "HTTP/1.1 406 Not Acceptable\r\nContent-Length: 25\r\n\r\n{\"maxSupportedVersion\":3}",
            "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n\r\n",
            "HTTP/1.1 200 OK\r\nContent-Length: 5\r\n\r\n{bad}");
        // The second argument becomes the Host header and the third the Accept header of every
        // request.
        using var fetcher = new RestFetcher(new SocketCommunication(new Uri($"http://127.0.0.1:{port}"), 5, "test"),
            $"127.0.0.1:{port}", "application/vnd.stratus.v4+json");
        fetcher.Connect();
        var header = new AuthorizationHeader { Authorization = "Bearer eyJhIjoxfQ==" };

        var signed = fetcher.Fetch<CertificateContract, PublicKeyContract>("POST:/certificate-authority/csr/client/",
            new PublicKeyContract { PublicKey = "k" }, header, 0);
        // A 200 answer with an empty body yields a contract whose Certificate is null rather than
        // an error.
        var empty = fetcher.Fetch<CertificateContract, object>("GET:/certificate-authority/ca/", null, null, 0);
        // The 406 body stays available on the exception.
        var notAcceptable = Assert.Throws<HttpNotAcceptableException>(() => fetcher.Fetch<CertificateContract, object>("GET:/a", null, null, 0));
        Assert.Throws<HttpNotFoundException>(() => fetcher.Fetch<CertificateContract, object>("GET:/b", null, null, 0));
        // A body that is not JSON surfaces as a FormatException.
        Assert.Throws<FormatException>(() => fetcher.Fetch<CertificateContract, object>("GET:/c", null, null, 0));

        var requests = await server.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("cé", signed.Certificate);
        Assert.Null(empty.Certificate);
        Assert.Equal("{\"maxSupportedVersion\":3}", notAcceptable.Body);
        Assert.Equal(
            $"POST /certificate-authority/csr/client/ HTTP/1.1\r\nHost: 127.0.0.1:{port}\r\nAccept: application/vnd.stratus.v4+json\r\n" +
            "Authorization: Bearer eyJhIjoxfQ==\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: 17\r\n\r\n{\"publicKey\":\"k\"}",
            requests[0]);
        // Without a header object or a body, the request carries no Authorization, Content-Type or
        // Content-Length.
        Assert.Equal($"GET /certificate-authority/ca/ HTTP/1.1\r\nHost: 127.0.0.1:{port}\r\nAccept: application/vnd.stratus.v4+json\r\n\r\n", requests[1]);
        listener.Stop();
    }
}
