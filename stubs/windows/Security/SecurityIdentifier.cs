// Stand-in for System.Security.Principal.SecurityIdentifier (Windows SIDs) on a host without them:
// it only remembers which well-known SID it names.
namespace System.Security.Principal;

public sealed class SecurityIdentifier
{
    public SecurityIdentifier(WellKnownSidType sidType, SecurityIdentifier domainSid)
    {
        SidType = sidType;
    }

    public WellKnownSidType SidType { get; }

    public override string ToString() => SidType.ToString();
}
