namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// The administrator changed the profiles; answering applies the change.
/// </summary>
public class ProfileConfigurationUpdateAction(Func<Task> applyProfileConfiguration) : UserAction(FixedId)
{
    private const string FixedId = "profile-configuration-update";

    public Func<Task> ApplyProfileConfiguration { get; } = applyProfileConfiguration;

    public override string Type => "profileConfigurationUpdate";
}
