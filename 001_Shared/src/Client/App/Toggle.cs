namespace Shared.Client.App;

/// <summary>
/// A setting the Controller's policy may force on or off, or leave to the user.
/// </summary>
public enum Toggle
{
    NoPolicy,
    Enabled,
    Disabled
}
