namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// One application of an app update, by its key in the update's map. Its fields are read by the
/// app logic that consumes the update.
/// </summary>
public class AppContract
{
}
