/*
 * Defines the login handler contract and a generic base class that turns one UI login action into
 * a task-based state machine. StartAsync prefills the action, subscribes to its input and cancel
 * events and shows it. Each user input completes the pending task with NeedsProcessing; the owner
 * then calls ProcessAsync, which swaps in a new task and runs the subclass's HandleInput. Finish
 * unsubscribes, runs subclass cleanup, removes the UI request and completes the task with the
 * final state. AutoLogin runs HandleInput synchronously without prompts and then checks whether
 * the task completed.
 */
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Shared.Extensions;
using System;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Login.Handler;

public interface ILoginHandler : IDisposable
{
    public bool AutoLogin(out LoginHandlerResult loginResult, bool allowAutoLogin);

    public Task<LoginHandlerResult> StartAsync();
    public Task<LoginHandlerResult> StartAsync(ErrorMessage errorMessage, ErrorMessage logoutErrorMessage = null);
    public Task<LoginHandlerResult> ProcessAsync();
}

/// <summary>
/// The new() constraint lets the constructor create the single action instance that every prompt of
/// this handler reuses.
/// </summary>
public abstract class LoginHandler<T> : ILoginHandler where T : class, ILoginAction, new()
{
    protected readonly IActionCenter ActionCenter;
    private readonly T _consumerLoginAction;

    /// <summary>
    /// Completed by Finish or RequireProcessing. TrySetResult makes later completions on an already
    /// completed instance no-ops, so ProcessAsync replaces the source before each round.
    /// </summary>
    private TaskCompletionSource<LoginHandlerResult> _taskSource;

    /// <summary>
    /// While true, RequestNewInput drops every prompt that is not marked as authenticating.
    /// </summary>
    protected bool AutoLoginOngoing;

    protected LoginHandler(IActionCenter actionCenter)
    {
        _consumerLoginAction = new T();
        ActionCenter = actionCenter;
        _taskSource = new TaskCompletionSource<LoginHandlerResult>();
    }

    protected abstract bool CanAutoLogin(bool allowAutoLogin);
    public bool AutoLogin(out LoginHandlerResult loginResult, bool allowAutoLogin)
    {
        // Returns true only when HandleInput completed the task with a state other than
        // NeedsProcessing; loginResult then holds that result.
        loginResult = null;

        if (!CanAutoLogin(allowAutoLogin))
        {
            Log.Debug("Autologin not possible");
            return false;
        }

        AutoLoginOngoing = true;
        DefaultActionData(_consumerLoginAction);
        _consumerLoginAction.SetAutoLoginOngoingIfApplicable(true);
        RequestNewInput(_consumerLoginAction, true);

        try
        {
            HandleInput(_consumerLoginAction);
        }
        finally
        {
            // Also when HandleInput rethrows, so later prompts of this handler reach the UI.
            AutoLoginOngoing = false;
        }

        _consumerLoginAction.SetAutoLoginOngoingIfApplicable(false);

        if (!_taskSource.Task.IsCompleted)
        {
            Log.Debug($"Task could not complete on autologin");

            // No result was produced, so the caller gets the Login state together with the
            // action's current error.
            loginResult = new LoginHandlerResult(LoginState.Login, _consumerLoginAction.ErrorMessage);
            return false;
        }

        try
        {
            loginResult = _taskSource.Task.Result;
            Log.Debug($"Task completed on autologin with next state '{loginResult.LoginState}'");

            // NeedsProcessing means further HandleInput rounds are required, so it does not count
            // as a finished autologin.
            return loginResult.LoginState != LoginState.NeedsProcessing;
        }
        catch (AggregateException e) when (e.InnerException is TaskCanceledException)
        {
            // Task.Result wraps a canceled task's exception in AggregateException. Cancellation is
            // reported as a failed autologin with loginResult left null.
            return false;
        }
    }
    
    public Task<LoginHandlerResult> StartAsync()
    {
        DefaultActionData(_consumerLoginAction);
        _consumerLoginAction.OnUserInput += HandleInputLoginAction;
        _consumerLoginAction.OnCancel += HandleCancelLoginAction;
        RequestNewInput(_consumerLoginAction);
        // Cleared after the request is issued, so later prompts of this action no longer carry the
        // logout error.
        _consumerLoginAction.LogoutErrorMessage = null;

        return _taskSource.Task;
    }

    public Task<LoginHandlerResult> StartAsync(ErrorMessage errorMessage, ErrorMessage logoutErrorMessage = null)
    {
        Log.Info("User input required for '" + GetType().Name + "'.");
        _consumerLoginAction.ErrorMessage = errorMessage;
        _consumerLoginAction.LogoutErrorMessage = logoutErrorMessage;
        
        return StartAsync();
    }

    public Task<LoginHandlerResult> ProcessAsync()
    {
        RemoveErrorMessagesInternal(_consumerLoginAction);
        // A new source is needed because the previous one was already completed with
        // NeedsProcessing by the input event.
        _taskSource = new TaskCompletionSource<LoginHandlerResult>();
        
        HandleInput(_consumerLoginAction);

        return _taskSource.Task;
    }

    private void HandleInputLoginAction()
    {
        // GoToLogin finishes the handler with the Login state instead of processing the input.
        if (_consumerLoginAction.GoToLogin)
        {
            Finish(LoginState.Login);
            return;
        }

        Log.Debug("Process new action data");
        RequestNewInput(_consumerLoginAction, true);
        RequireProcessing();
    }

    protected void RequireProcessing()
    {
        _taskSource.TrySetResult(new LoginHandlerResult(LoginState.NeedsProcessing));
    }

    private void HandleCancelLoginAction()
    {
        Log.Debug("Process cancel for action");
        RequestNewInput(_consumerLoginAction, true);
        HandleCancel(_consumerLoginAction);
    }

    protected abstract void HandleInput(T action);
    protected abstract void HandleCancel(T action);

    protected abstract void DefaultActionData(T action);
    protected abstract void RemoveErrorMessages(T action);

    // Can be used to cleanup handlers while the app is still running
    public virtual void CleanUp()
    {
    }

    // CleanUp when the app is closed. No handler communication
    public virtual void Dispose()
    {
        // Completes any awaiting caller with the Setup state.
        Finish(LoginState.Setup);
    }

    protected void Finish(LoginState state)
    {
        Finish(new LoginHandlerResult(state));
    }

    protected void Finish(LoginHandlerResult result)
    {
        Log.Debug($"Finish handler with new state '{result.LoginState}'");

        // Unsubscribing first stops later events of the shared action from reaching a finished
        // handler. If the task was already complete, TrySetResult keeps the first result.
        _consumerLoginAction.OnUserInput -= HandleInputLoginAction;
        _consumerLoginAction.OnCancel -= HandleCancelLoginAction;

        CleanUp(_consumerLoginAction);

        ActionCenter.RemoveRequest(_consumerLoginAction, true);

        _taskSource.TrySetResult(result);
    }

    protected virtual void CleanUp(T action)
    {
    }

    protected void RequestNewInput(T action, bool authenticating = false)
    {
        // For example, during AutoLogin RequestNewInput(action) returns at once, while
        // RequestNewInput(action, true) still reaches the ActionCenter.
        if (AutoLoginOngoing && !authenticating)
        {
            Log.Debug("No action data requested because autostart is ongoing");
            return;
        }

        Log.Debug($"Request new data for action '{action.PrintClassName()}'");

        action.Authenticating = authenticating;
        ActionCenter.RequestNewInput(action);
    }

    private void RemoveErrorMessagesInternal(T action)
    {
        // The base class clears the generic error; subclasses clear any additional messages of
        // their own.
        action.ErrorMessage = null;
        RemoveErrorMessages(action);
    }
}
