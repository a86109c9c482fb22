/*
 * A user action whose id is always the same constant, carrying the warning message and an expiry
 * that may be null.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// The user's password expires soon.
/// </summary>
public class PasswordExpirationAction(string message, DateTime? expires) : UserAction(FixedId, message)
{
    private const string FixedId = "password-expiration";

    public DateTime? Expires { get; } = expires;

    public override string Type => "passwordExpiration";
}
