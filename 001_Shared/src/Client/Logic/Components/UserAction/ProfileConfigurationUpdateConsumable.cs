using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// The administrator changed the profiles; applying the change waits for the user.
/// </summary>
public class ProfileConfigurationUpdateConsumable(Func<Task> applyProfileConfiguration) : IConsumable
{
    public Func<Task> ApplyProfileConfiguration { get; } = applyProfileConfiguration;
}
