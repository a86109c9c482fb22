using Shared.Client.App.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Shared.Service.Exceptions;

namespace Shared.Service.Headless;

/// <summary>
/// Answers the sign-in forms of a headless service from its configuration, in place of a user;
/// a sign-in the configuration cannot answer is reported as the service's error.
/// </summary>
public class ServiceUiHandler : ServiceConfigHandler, IDisposable
{
    private readonly StatusProvider _statusProvider;
    private readonly IConfiguratorManager _configuratorManager;
    private readonly IPlatformTools _platformTools;
    private string _error;
    private string _setupError;

    public ServiceUiHandler(StatusProvider statusProvider, IConfiguratorManager configuratorManager, IPlatformTools platformTools) : base(statusProvider)
    {
        _statusProvider = statusProvider;
        _configuratorManager = configuratorManager;
        _platformTools = platformTools;
        _statusProvider.OnPendingConsumerActionsUpdated += AnswerPendingLogin;
        _statusProvider.SetupLogic.OnInitializeSetupResult += HandleInitializeSetupResult;
    }

    public override bool Suspended => base.Suspended || !_platformTools.ShouldIBeRunning;

    /// <summary>
    /// The error of setting up the configured link, a sign-in error, else a client update that failed
    /// (the session holds it as a pending notice).
    /// </summary>
    protected override string GetError() => _setupError ?? _error ?? (_statusProvider.GetPendingConsumerActions().OfType<NewClientUpdateAction>()
                                                                            .Any(update => !update.IsDownloading) ? DisplayMessages.ClientUpdateStartError : null);

    public override void Reload()
    {
        _error = null;
        _setupError = null;
        base.Reload();
    }

    public void Dispose()
    {
        _statusProvider.OnPendingConsumerActionsUpdated -= AnswerPendingLogin;
        _statusProvider.SetupLogic.OnInitializeSetupResult -= HandleInitializeSetupResult;
    }

    /// <summary>
    /// Reported each time the configured link is set up; none once it is.
    /// </summary>
    private void HandleInitializeSetupResult(string errorMessage)
    {
        _setupError = errorMessage;
    }

    private void AnswerPendingLogin()
    {
        var loginAction = _statusProvider.GetPendingConsumerActions().OfType<ILoginAction>().FirstOrDefault(action => !action.Authenticating);
        if (loginAction == null)
        {
            return;
        }

        // A form showing an error is not answered again (the configuration was refused, or the
        // Controller was not reached): a reload, or the session's own retry, signs in again.
        if (loginAction.ErrorMessage.HasError())
        {
            _error = loginAction.ErrorMessage.Message;
            return;
        }

        try
        {
            loginAction.PlapResponse(_configuratorManager);
        }
        catch (ProviderNotSupportedException e)
        {
            _error = e.Message;
            Log.Warn($"The service cannot sign in: {e.Message}");
        }
    }
}
