namespace Stratus.WindowsClient.Plap.RpcService.Interfaces;

/// <summary>
/// The user the logon screen signed in, and whether that user's Windows session is running.
/// </summary>
public interface IPlapSessionConsumer
{
    /// <summary>
    /// The signed-in user as WindowsUser.CreateUserString makes it, or null.
    /// </summary>
    string PlapUser { get; }

    bool UserPlapSessionIsActive { get; }

    void LoggedInPlapUser(string username, string domain);

    void LoggedOutPlapUser();
}
