// Stand-in for System.Security.Principal.SecurityIdentifier (Windows SIDs) on a host without them:
// it names a well-known SID that nothing checks.
namespace System.Security.Principal;

public sealed class SecurityIdentifier
{
    public SecurityIdentifier(WellKnownSidType sidType, SecurityIdentifier domainSid)
    {
    }
}
