/*
 * Runs the real business logic behind two pipe servers and drives it through JSON-RPC clients, as
 * a UI would. The constructor stores a profile, builds the logic and starts its loop on a
 * background task. It then opens one pipe for the main connection and one for a second, handing
 * each opened pipe to the LiveAppHandler. Connect plays the UI: its Ui object receives pushed
 * states and lets a test wait for a matching one. Other tests build their own pipe servers or PLAP
 * listeners on names derived from the same unique prefix.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Factory;
using Shared.Communication.Rpc.Factory;
using Stratus.WindowsClient.Plap;
using Stratus.WindowsClient.Plap.Factory;
using Stratus.WindowsClient.WindowsUtils.Pipe;
using StreamJsonRpc;

namespace StratusWindowsClient.Tests;

/// <summary>
/// UI connections over a pipe, served as the program joins them: LogicFactory, its
/// EmpowerLiveAppFactory and a LiveAppHandler, with the business logic running.
/// </summary>
public sealed class UiConnectionTests : IDisposable
{
    /// <summary>
    /// A fresh name for each test instance keeps parallel or leftover servers from answering.
    /// </summary>
    private readonly string _pipeName = $"evsatix.ui.test{Guid.NewGuid():N}";
    private readonly FakeSecureStorage _storage = new();
    private readonly LogicFactory _factory;
    private readonly BusinessLogic _logic;
    private readonly Task _loop;
    private readonly LiveAppHandler _handler;
    private readonly List<ICommunicationServer> _servers = new();

    public UiConnectionTests()
    {
        // The profile must be in storage before the configuration and the factory are built from
        // it.
        SessionJoiningTests.StoreProfile(_storage, 1);
        _factory = LogicFactory.Proxy(new AppConfiguration(new FakeSettingsManager(), _storage), () => null, new NullVersionUpdateLogic());
        _logic = _factory.CreateBusinessLogic(false);
        // Start runs until Shutdown, so it gets its own task, and Dispose waits on that task.
        _loop = Task.Run(_logic.Start);
        _handler = new LiveAppHandler(_factory.EmpowerLiveAppFactory, false, () => { }, false);
        // A pipe serves one UI at a time, so a second UI comes over a second pipe (as over the websocket).
        foreach (var name in new[] { _pipeName, _pipeName + ".second" })
        {
            // Created with start: false so the connection handler is attached before any client
            // can connect.
            var server = new PipeServerFactory(name, PipeServerFactory.UserAccessRule).Create(start: false);
            server.OnConnectionOpen += communication => _handler.CreateLiveApp(new TextLineStreamToMessageCommunication(communication));
            server.Start();
            _servers.Add(server);
        }
    }

    public void Dispose()
    {
        // The servers close first so no new UI joins while the handler and the logic shut down.
        // The loop is awaited after Shutdown and before the logic is disposed.
        _servers.ForEach(server => server.Dispose());
        _handler.Dispose(true);
        _logic.Shutdown();
        _loop.Wait();
        _logic.Dispose();
    }

    private (JsonRpc rpc, Ui ui) Connect(string pipeSuffix = "")
    {
        var ui = new Ui();
        // The local Ui object is exposed to the client's calls. The pipe suffix picks the server,
        // and so whether this is the main or the second connection.
        var rpc = JsonRpcFactory.CreateJsonRpc(new PipeClientFactory(_pipeName + pipeSuffix, 5).Create(), "ui", ui);
        rpc.StartListening();
        // Blocks until ready is acknowledged, so the test's first call comes after it.
        rpc.InvokeAsync("ready", false).Wait();
        return (rpc, ui);
    }

    [Fact]
    public void OnlyTheMainConnectionMaySetTheProfile()
    {
        var (main, _) = Connect();
        var (second, _) = Connect(".second");

        main.InvokeAsync<object>("setProfile", "127.0.0.1:1/users").Wait();
        // Wait wraps the remote error in an AggregateException.
        var refused = Assert.Throws<AggregateException>(() => second.InvokeAsync<object>("setProfile", "127.0.0.1:1/users").Wait());

        var error = Assert.IsType<RemoteInvocationException>(refused.InnerException);
        // The second connection is refused with error code -10 and this exact message.
        Assert.Equal((-10, "API can only be called from main connection"), (error.ErrorCode, error.Message));
    }

    [Fact]
    public void APromptIsPushedWithItsIdAndAnsweredByIt()
    {
        var (main, ui) = Connect();
        // Consumes states until one lists actions, so the connection is live before the prompt is
        // raised.
        ui.WaitFor(state => state.GetProperty("actions").GetArrayLength() > 0);
        // Built around the factory's own ActionCenter so its prompts reach the connected UI. The
        // other arguments are left null.
        var lifeCycle = new UserActionLifeCycleLogic((ActionCenter)_factory.StatusProvider.ActionCenter, null, null, null, _storage, null);

        lifeCycle.HandleDisplayMessage(new RemedyDisplayMessage("Maintenance tonight.", "message-1", null));
        // The prompt must appear under its id, with type displayMessage and its text.
        ui.WaitFor(state => Prompts(state).Contains("message-1:displayMessage:Maintenance tonight."));
        main.InvokeAsync<object>("respondMessage", "message-1").Wait();
        // Process runs after the answer, and only then is the prompt expected to be gone.
        lifeCycle.Process();

        ui.WaitFor(state => !Prompts(state).Any(prompt => prompt.StartsWith("message-1")));
    }

    [Fact]
    public void APipeThatThePeerClosesReportsOneDisconnect()
    {
        using var server = new PipeServerFactory(_pipeName + ".closing", PipeServerFactory.UserAccessRule).Create();
        // The server disposes its end as soon as a client joins.
        server.OnConnectionOpen += communication => ((IDisposable)communication).Dispose();
        var stream = new NamedPipeClientStream(".", _pipeName + ".closing", PipeDirection.InOut, PipeOptions.Asynchronous);
        var pipe = new PipeCommunication(new PipeClientCommunication(stream));
        var disconnects = 0;
        // The handler is subscribed before connecting so no disconnect is missed.
        pipe.OnDisconnected += () => disconnects++;
        stream.Connect(5000);

        // Reading from the closed pipe throws IOException and must raise exactly one disconnect.
        Assert.Throws<IOException>(() => pipe.Read());
        Assert.Equal(1, disconnects);
    }

    [Fact]
    public void AnOlderPipeThatDropsLeavesTheNewerOneToImpersonateOver()
    {
        var impersonator = new PlapImpersonator();
        var factory = new PlapPipeServiceListenerFactory(false, _factory.EmpowerLiveAppFactory, impersonator);
        // Both listeners share one impersonator, and each has a UI connected.
        using var older = Listen(factory, ".older", out var olderPipe);
        using var newer = Listen(factory, ".newer", out _);

        // Disposing the older server end leaves only the newer pipe.
        olderPipe.Dispose();

        // Impersonate still runs the action over the newer pipe and returns its true.
        Assert.True(impersonator.Impersonate(() => true));
    }

    /// <summary>
    /// A PLAP listener on a pipe of its own with a UI connected; the server's end of its pipe.
    /// </summary>
    private IDisposable Listen(PlapPipeServiceListenerFactory factory, string pipeSuffix, out PipeCommunication pipe)
    {
        // The cast gives access to OnPipeStreamOpen, which hands out the server's end of each
        // opened pipe.
        var listener = (PipeServiceListener)factory.CreateServiceListener(null, _pipeName + pipeSuffix);
        // The event may fire on another thread. The collection passes the pipe over to the test,
        // which waits up to 5000 ms for it.
        var opened = new BlockingCollection<PipeCommunication>();
        listener.OnPipeStreamOpen += opened.Add;
        listener.Start();
        Connect(pipeSuffix);
        Assert.True(opened.TryTake(out pipe, 5000));
        return listener;
    }

    /// <summary>
    /// Only actions with an id count as prompts. Each becomes id:type:message so tests can match it
    /// as one string.
    /// </summary>
    private static IEnumerable<string> Prompts(JsonElement state) =>
        state.GetProperty("actions").EnumerateArray().Where(action => action.TryGetProperty("id", out _))
             .Select(action => $"{action.GetProperty("id")}:{action.GetProperty("type")}:{action.GetProperty("message")}");

    /// <summary>
    /// The UI's side: the states the client pushes.
    /// </summary>
    private class Ui
    {
        /// <summary>
        /// Pushed states queue here in arrival order. currentState clones each one so it outlives
        /// the call's JSON document.
        /// </summary>
        private readonly BlockingCollection<JsonElement> _states = new();
        private JsonElement _last;

        // ReSharper disable once InconsistentNaming, UnusedMember.Local
        public void currentState(JsonElement state) => _states.Add(state.Clone());

        public void WaitFor(Func<JsonElement, bool> match)
        {
            // One ten-second deadline covers the whole wait, however many states arrive.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (_states.TryTake(out var state, deadline - DateTime.UtcNow))
            {
                // States that don't match are consumed and dropped. The last one seen is kept for
                // the failure message.
                _last = state;
                if (match(state))
                {
                    return;
                }
            }

            Assert.Fail($"No such state was pushed; the last: {_last}");
        }
    }
}
