namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// The user approves the profile set up.
/// </summary>
public class VerifyUserApprovalContract
{
}
