namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// An app shortcut could not be opened on this client.
/// </summary>
public class UnsupportedShortcutAction(string source) : UserAction($"unsupported-shortcut-{source}")
{
    public string Source { get; } = source;

    public override string Type => "unsupportedShortcut";
}
