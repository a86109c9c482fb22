using Shared.Base.Types;

namespace Shared.Client.DeviceClaims.Interfaces;

/// <summary>
/// Answers the checks the Controller asks of the device; each answer becomes a claim.
/// </summary>
public interface IOnDemandClaimProvider
{
    bool FileExists(string path);
    long FileSize(string path);
    string FileCreated(string path);
    string FileUpdated(string path);
    string FileVersion(string path);
    string FileSHA512(string path);
    bool ProcessRunning(string name);
    IEnumerable<string> ProcessList();
    bool ServiceRunning(string name);
    ComparableList ServiceList();
    bool RegExists(string path);
    string RegQuery(string path);
}
