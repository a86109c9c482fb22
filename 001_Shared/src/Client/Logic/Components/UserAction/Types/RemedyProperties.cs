namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// What a remedy asked by a gateway refers to: the claim it satisfies and the identity provider.
/// </summary>
public class RemedyProperties
{
    public RemedyProperties(string claimSuffix, Guid providerId, string displayName)
    {
        ClaimSuffix = claimSuffix;
        ProviderId = providerId;
        DisplayName = displayName;
    }

    /// <summary>
    /// A missing or malformed provider id is Guid.Empty.
    /// </summary>
    public RemedyProperties(string claimSuffix, string providerId, string displayName)
        : this(claimSuffix, Guid.TryParse(providerId, out var id) ? id : Guid.Empty, displayName)
    {
    }

    public string ClaimSuffix { get; }
    public Guid ProviderId { get; }
    public string DisplayName { get; }

    public override string ToString() => $"{nameof(ClaimSuffix)}: {ClaimSuffix}, {nameof(ProviderId)}: {ProviderId}, {nameof(DisplayName)}: {DisplayName}";
}
