/*
 * Wires one JSON-RPC channel to the client's shared status. The constructor builds a
 * per-connection EmpowerRpcService and a JsonRpc over the channel. Start subscribes ten
 * StatusProvider and shortcut-handler events, and only then begins listening. Each event handler
 * turns into one named notification. A disconnect and Dispose both unsubscribe through Stop, so a
 * closed connection stops sending, but only a disconnect raises OnClosed to tell the owner. Notify
 * turns every argument into a JsonElement first and sends without waiting, logging failed sends
 * instead of throwing into the code that raised the event.
 */
using System.Text.Json;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower;

/// <summary>
/// One UI connection: its calls go to an EmpowerRpcService of its own, and what the client tells
/// the UI goes to it as JSON-RPC notifications (the README's "The UI protocol" lists them).
/// </summary>
public class EmpowerLiveApp : IDisposable
{
    private readonly StatusProvider _statusProvider;
    private readonly IShortcutHandler _shortcutHandler;
    private readonly JsonRpc _rpc;

    /// <summary>
    /// Browser links that a sign-in of this connection asked for come back to it.
    /// </summary>
    private readonly Guid _liveAppInstance = Guid.NewGuid();

    /// <summary>
    /// The same GUID that SendSamlLink compares against is handed to the service, and the web flag
    /// comes from AppSettings.ClientType. Nothing is sent or received until Start.
    /// </summary>
    public EmpowerLiveApp(StatusProvider statusProvider, IShortcutHandler shortcutHandler, ITextMessageCommunication channel, bool isMainConnection)
    {
        _statusProvider = statusProvider;
        _shortcutHandler = shortcutHandler;
        IsMainConnection = isMainConnection;
        var service = new EmpowerRpcService(statusProvider, new EmpowerIncomingContractLogic(statusProvider, shortcutHandler), isMainConnection,
                                            statusProvider.AppSettings.ClientType == ClientType.Web, _liveAppInstance);
        _rpc = JsonRpcFactory.CreateJsonRpc(channel, nameof(EmpowerLiveApp), service);
        // Hooked here, before Start begins listening, so a drop of the channel after listening
        // starts always reaches HandleDisconnected.
        _rpc.Disconnected += HandleDisconnected;
    }

    /// <summary>
    /// Raised only from HandleDisconnected, after the events are unhooked; Dispose does not raise
    /// it.
    /// </summary>
    public event Action<EmpowerLiveApp> OnClosed;

    public bool IsMainConnection { get; }

    /// <summary>
    /// All subscriptions come before StartListening, so no incoming call can be handled before this
    /// connection receives the events that handling may raise.
    /// </summary>
    public void Start()
    {
        _statusProvider.OnSendCurrentState += SendCurrentState;
        _statusProvider.OnPendingConsumerActionsUpdated += SendPendingActions;
        _statusProvider.OnSendSamlLink += SendSamlLink;
        _statusProvider.OnSendWeblink += SendWeblink;
        // The shortcut handler's WeblinkActivated feeds the same "weblink" notification as
        // StatusProvider.OnSendWeblink.
        _shortcutHandler.WeblinkActivated += SendWeblink;
        _statusProvider.OnWebStatusUpdated += SendWebStatus;
        _statusProvider.OnSendStoredSettings += SendStoredSettings;
        _statusProvider.OnCleanUpState += SendCleanUpState;
        _statusProvider.OnSuspendOrResume += SendSuspendOrResume;
        _statusProvider.OnAutoLoginCancelled += SendAutoLoginCancelled;
        _rpc.StartListening();
    }

    /// <summary>
    /// Stop may already have run on a disconnect; it runs again here before the JsonRpc is
    /// disposed, so no event handler sends on a disposed connection.
    /// </summary>
    public void Dispose()
    {
        Stop();
        _rpc.Dispose();
    }

    /// <summary>
    /// Must remove exactly what Start added; an event left subscribed keeps this instance
    /// referenced and sending after it has closed.
    /// </summary>
    private void Stop()
    {
        _statusProvider.OnSendCurrentState -= SendCurrentState;
        _statusProvider.OnPendingConsumerActionsUpdated -= SendPendingActions;
        _statusProvider.OnSendSamlLink -= SendSamlLink;
        _statusProvider.OnSendWeblink -= SendWeblink;
        _shortcutHandler.WeblinkActivated -= SendWeblink;
        _statusProvider.OnWebStatusUpdated -= SendWebStatus;
        _statusProvider.OnSendStoredSettings -= SendStoredSettings;
        _statusProvider.OnCleanUpState -= SendCleanUpState;
        _statusProvider.OnSuspendOrResume -= SendSuspendOrResume;
        _statusProvider.OnAutoLoginCancelled -= SendAutoLoginCancelled;
    }

    /// <summary>
    /// StreamJsonRpc calls this when the channel ends. Events are unhooked before OnClosed, so the
    /// owner receives an instance that no longer sends; _rpc itself is not disposed here.
    /// </summary>
    private void HandleDisconnected(object sender, JsonRpcDisconnectedEventArgs e)
    {
        Log.Info($"UI connection closed: {e.Description}");
        Stop();
        OnClosed?.Invoke(this);
    }

    private void SendCurrentState() => Notify("currentState", UiStateContract.From(_statusProvider));

    private void SendPendingActions() =>
        Notify("pendingActionsUpdated", _statusProvider.GetPendingConsumerActions().Select(UiStateContract.FromAction).ToList());

    private void SendSamlLink(string url, Guid? instance)
    {
        // A null instance means the link is meant for every connection; otherwise only the
        // connection with the matching GUID sends it. For example, with two UIs open, a link
        // tagged with the first one's GUID reaches only the first.
        if (instance == null || instance == _liveAppInstance)
        {
            Notify("samlLink", url);
        }
    }

    private void SendWeblink(string url) => Notify("weblink", url);

    private void SendWebStatus() => Notify("webStatusUpdated", _statusProvider.SessionDetailsHandler.SessionDetails);

    private void SendStoredSettings(string secureStorageBlob) => Notify("storedSettings", secureStorageBlob);

    /// <summary>
    /// Sent with no arguments, so Notify passes an empty array.
    /// </summary>
    private void SendCleanUpState() => Notify("cleanUpState");

    private void SendSuspendOrResume() => Notify("suspendOrResume", _statusProvider.Suspended);

    private void SendAutoLoginCancelled() => Notify("autoLoginCancelled");

    /// <summary>
    /// The UI reads the names of the fields in camel case.
    /// </summary>
    private void Notify(string method, params object[] arguments) =>
        _ = _rpc.NotifyAsync(method, arguments.Select(argument => (object)JsonSerializer.SerializeToElement(argument, JsonSerializerOptions.Web)).ToArray()).ContinueWith(task => Log.Debug($"'{method}' not sent: {task.Exception?.InnerException?.Message}"),
                                                             CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
}
