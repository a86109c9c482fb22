namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// One profile of <see cref="ProfileSettingsContract"/>: its name and profile link.
/// </summary>
public class ProfileContract
{
    public string Name { get; set; }
    public string Url { get; set; }
}
