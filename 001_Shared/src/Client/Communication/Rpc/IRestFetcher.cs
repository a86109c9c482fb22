using Shared.Client.Logic.Components.Controller;

namespace Shared.Client.Communication.Rpc;

/// <summary>
/// A REST client on one server connection: JSON in and out, HTTP error statuses as the
/// Shared.Http.Exceptions family, transport failures as IOException.
/// </summary>
public interface IRestFetcher : IDisposable
{
    void Connect();

    /// <summary>
    /// Drops the connection; the next request opens a new one.
    /// </summary>
    void ResetConnection();

    /// <summary>
    /// location is "METHOD:/path?query"; data is sent as the JSON body unless null; extraTimeout
    /// (seconds) is added to the connection's timeout for the answer.
    /// </summary>
    TOut Fetch<TOut, TIn>(string location, TIn data, AuthorizationHeader header, int extraTimeout) where TOut : new();

    /// <summary>
    /// Sends the file's bytes to url (a path without a method prefix).
    /// </summary>
    void Upload(string url, string filePath, AuthorizationHeader header);
}
