using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// What the UI connections (live apps) are served with: the status provider of the client logic.
/// </summary>
public class EmpowerLiveAppFactory(StatusProvider statusProvider)
{
    public StatusProvider StatusProvider { get; } = statusProvider;
}
