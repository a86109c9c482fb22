/*
 * Answers on-demand checks with the plain .NET file and process APIs. The service and registry
 * members return false, an empty list or null. Every member is virtual, so a platform can override
 * any single answer.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.DeviceClaims.Implementations;

/// <summary>
/// The checks every platform answers the same way (files and processes); services and a registry
/// are the platform's to answer, and have none here.
/// </summary>
public class DefaultOnDemandClaimProvider : IOnDemandClaimProvider
{
    public virtual bool FileExists(string path) => File.Exists(path);

    /// <summary>
    /// Unlike FileExists, this throws FileNotFoundException when the file is missing.
    /// </summary>
    public virtual long FileSize(string path) => new FileInfo(path).Length;

    /// <summary>
    /// The "o" format with the invariant culture gives a round-trip ISO 8601 UTC string that does
    /// not depend on the machine's locale.
    /// </summary>
    public virtual string FileCreated(string path) =>
        File.GetCreationTimeUtc(path).ToString("o", CultureInfo.InvariantCulture);

    public virtual string FileUpdated(string path) =>
        File.GetLastWriteTimeUtc(path).ToString("o", CultureInfo.InvariantCulture);

    /// <summary>
    /// FileVersion is null when the file carries no version resource.
    /// </summary>
    public virtual string FileVersion(string path) => FileVersionInfo.GetVersionInfo(path).FileVersion;

    public virtual string FileSHA512(string path)
    {
        using var stream = File.OpenRead(path);
        // The 64-byte hash becomes 128 lower-case hex characters.
        return Convert.ToHexString(SHA512.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// GetProcessesByName matches the process name without an extension such as ".exe".
    /// </summary>
    public virtual bool ProcessRunning(string name) => Process.GetProcessesByName(name).Length > 0;

    public virtual IEnumerable<string> ProcessList() => Process.GetProcesses().Select(process => process.ProcessName);

    public virtual bool ServiceRunning(string name) => false;

    public virtual ComparableList ServiceList() => new();

    public virtual bool RegExists(string path) => false;

    public virtual string RegQuery(string path) => null;
}
