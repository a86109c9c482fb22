using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// What the UI connections (live apps) are served with: the status provider of the client logic
/// and the handler that opens the app shortcuts.
/// </summary>
public class EmpowerLiveAppFactory(StatusProvider statusProvider, IShortcutHandler shortcutHandler)
{
    public StatusProvider StatusProvider { get; } = statusProvider;

    public EmpowerLiveApp CreateLiveApp(ITextMessageCommunication channel, bool isMainConnection) =>
        new(StatusProvider, shortcutHandler, channel, isMainConnection);
}
