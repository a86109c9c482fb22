namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// The collective (Controller cluster) that configures profiles, known by its CA fingerprint and
/// the Controller's host.
/// </summary>
public class ConfiguringCollectiveIdentifier(string caFingerprint, string controllerHost)
{
    public string CaFingerprint { get; } = caFingerprint;

    public string ControllerHost { get; } = controllerHost;

    public override string ToString() => $"{ControllerHost} ({CaFingerprint})";
}
