namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// The client's profiles and the one selected, as kept in secure storage; SetupLogic serialises
/// every change to it.
/// </summary>
public class Setup
{
}
