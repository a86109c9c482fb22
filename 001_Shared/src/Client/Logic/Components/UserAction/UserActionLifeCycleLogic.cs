/*
 * Turns what a session needs from the user into user actions in the action centre, and carries out
 * the user's answers. Consumables and gateway remedies become actions through Add, which hooks
 * each action's OnResponded to a queue. Process, called on the logic thread, first runs queued log
 * uploads and then each queued answer against the Controller through the remedy handler; an answer
 * that is done removes its prompt and its group's prompts, and one that fails with an error
 * message goes back to the centre showing that message. Renewals and finished updates are kept by
 * action id so the answer finds them again.
 */
using System.Collections.Concurrent;
using System.Net;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// The life of what a session asks of the user: consumables and gateway remedies become user
/// actions in the action centre; the user's answers (Respond) are carried out here, on the logic
/// thread, against the Controller.
/// </summary>
public class UserActionLifeCycleLogic : IRemedyConsumer, IDisposable
{
    private readonly ActionCenter _actionCenter;
    private readonly IRemedyActionHandler _remedyActionHandler;
    private readonly ProviderHandlerFactory _providerHandlerFactory;
    private readonly IdentityProvider _identityProvider;
    private readonly ISignableSecureCertificate _certificateStore;
    private readonly Fido2Handler _fido2Handler;
    /// <summary>
    /// Filled by OnResponded and drained only by Process; being concurrent, it can be filled on a
    /// different thread from the one draining it.
    /// </summary>
    private readonly ConcurrentQueue<Ui.UserAction> _answers = new();
    /// <summary>
    /// Log requests from the gateway wait here, so the upload runs in Process rather than in the
    /// control-channel callback.
    /// </summary>
    private readonly ConcurrentQueue<(string id, string hostname, string zipPath)> _logUploads = new();
    /// <summary>
    /// The renewal behind each RenewalMfaAction, by action id; the entry goes when its answer is
    /// handled, so a second answer falls to the default case.
    /// </summary>
    private readonly Dictionary<string, RenewalMfaConsumable> _renewals = new();
    /// <summary>
    /// Completed update results by action id; entries are never removed here, so answering the same
    /// update action again tries the start again.
    /// </summary>
    private readonly Dictionary<string, UpdateClientResult> _updates = new();

    public UserActionLifeCycleLogic(ActionCenter actionCenter, IRemedyActionHandler remedyActionHandler,
                                    ProviderHandlerFactory providerHandlerFactory, IdentityProvider identityProvider, ISecureStorage secureStorage,
                                    Fido2Handler fido2Handler)
    {
        _actionCenter = actionCenter;
        _remedyActionHandler = remedyActionHandler;
        _providerHandlerFactory = providerHandlerFactory;
        _identityProvider = identityProvider;
        // Stays null when the storage cannot sign with a certificate; certificate remedies then
        // fall back to the credentials prompt.
        _certificateStore = secureStorage as ISignableSecureCertificate;
        _fido2Handler = fido2Handler;
    }

    public event LogoutDelegate OnLogout;

    public ProviderHandler CreateProviderHandler(IdentityProvider identityProvider) => _providerHandlerFactory.CreateProviderHandler(identityProvider);

    public void Consume(List<IConsumable> consumables)
    {
        // Iterates a copy, then clears the caller's list, so the same consumables are not shown
        // again on the next call.
        foreach (var consumable in consumables.ToList())
        {
            Consume(consumable);
        }

        consumables.Clear();
    }

    public void Consume(IConsumable consumable)
    {
        switch (consumable)
        {
            // Order matters: the completed case must come before the general update case, which
            // would otherwise take it. Only a completed update keeps its result, so that answering
            // can start it.
            case UpdateClientConsumable { UpdateResult.State: UpdateClientState.Complete } update:
                var updateAction = new NewClientUpdateAction { UpdateLink = update.UpdateResult.UpdateLink };
                _updates[updateAction.Id] = update.UpdateResult;
                Add(updateAction);
                break;
            case UpdateClientConsumable update:
                // A pending update shows a prompt marked as downloading or not, with no result
                // kept behind it.
                Add(new NewClientUpdateAction { IsDownloading = update.UpdateResult.State == UpdateClientState.Downloading });
                break;
            case MotdConsumable motd:
                Add(new MessageOfTheDayAction(motd.Message));
                break;
            case PasswordWarningConsumable warning:
                Add(new PasswordExpirationAction(warning.Message, warning.Expires));
                break;
            case ProfileConfigurationUpdateConsumable configuration:
                Add(new ProfileConfigurationUpdateAction(configuration.ApplyProfileConfiguration));
                break;
            case UnsupportedShortcutConsumable shortcut:
                Add(new UnsupportedShortcutAction(shortcut.Source));
                break;
            case RenewalMfaConsumable renewal:
                var renewalAction = new RenewalMfaAction(renewal.OtpMessage);
                // Kept under the new action's id so AnswerRenewal can report back to this renewal.
                _renewals[renewalAction.Id] = renewal;
                Add(renewalAction);
                break;
            default:
                // A null consumable also ends here, logging an empty type name.
                Log.Warn($"Nothing to show for '{consumable?.GetType().Name}'.");
                break;
        }
    }

    /// <summary>
    /// Compares exact types, so actions of a subclass of actionType stay.
    /// </summary>
    public void RemoveRequests(Type actionType) => _actionCenter.RemoveUserActions(action => action.GetType() == actionType);

    /// <summary>
    /// The renewal a second factor was asked for has ended; its prompt goes.
    /// </summary>
    public void TokenRenewalResult() => RemoveRequests(typeof(RenewalMfaAction));

    public void HandleDisplayMessage(RemedyDisplayMessage remedy) =>
        Add(new DisplayMessageAction(remedy.ActionIdentifier, remedy.Message, remedy.GroupId));

    public void HandleOtp(RemedyOtp remedy)
    {
        // The seed is fetched before the prompt is added and travels with the MfaAction; Answer
        // reads its kind to fill the request.
        _remedyActionHandler.InitializeOtpSeed(_identityProvider, remedy.RemedyProperties.ProviderId, out var seed);
        Add(new MfaAction(remedy.ActionIdentifier, remedy.Message, remedy.RemedyProperties, seed, remedy.GroupId));
    }

    public void HandleEnterPassword(RemedyEnterPassword remedy)
    {
        // Browser-based providers answer by signing in again; certificate providers sign again,
        // asking for a PIN only when the card needs one; every other provider, and certificate
        // providers without a signing store, ask for credentials.
        Ui.UserAction action = _identityProvider switch
        {
            SamlProvider or OidcProvider => new EnterPasswordExternalAction(remedy.ActionIdentifier, _identityProvider.Name, remedy.Message,
                                                                            remedy.RemedyProperties, remedy.GroupId),
            // The certificate of the sign-in signs again, with the PIN that its key needs.
            CertificateIdentityProvider { SecureCertificate: { } certificate } when _certificateStore != null =>
                _certificateStore.GetSmartCardProperties(certificate).PinRequired
                    ? new EnterPasswordCertificatePinAction(remedy.ActionIdentifier, remedy.Message, remedy.RemedyProperties,
                                                            pin => ConnectCertificateLoginHandler.Sign(_certificateStore, certificate, new NetworkCredential(string.Empty, pin).SecurePassword, out _),
                                                            remedy.GroupId)
                    : new EnterPasswordCertificateAction(remedy.ActionIdentifier, remedy.Message, remedy.RemedyProperties,
                                                         () => ConnectCertificateLoginHandler.Sign(_certificateStore, certificate, null, out _), remedy.GroupId),
            _ => new EnterPasswordCredentialsAction(remedy.ActionIdentifier, remedy.Message, remedy.RemedyProperties, remedy.GroupId)
        };
        Add(action);
    }

    public void HandleReason(RemedyReason remedy) =>
        Add(new ReasonAction(remedy.ActionIdentifier, remedy.Message, remedy.RemedyProperties, remedy.GroupId));

    /// <summary>
    /// The gateway removed the session: the user is signed out, and the sign-in form tells why.
    /// </summary>
    public void HandleSessionRemoved(SessionRemoved sessionRemoved) => OnLogout?.Invoke(false, new ErrorMessage(sessionRemoved.Reason));

    /// <summary>
    /// Only queued here; the upload happens in the next Process.
    /// </summary>
    public void HandleSendLogs(string id, string hostname, string zipPath) => _logUploads.Enqueue((id, hostname, zipPath));

    /// <summary>
    /// Carries out the answers and log uploads that came since the last call.
    /// </summary>
    public void Process()
    {
        // Log uploads run before answers in each pass.
        while (_logUploads.TryDequeue(out var upload))
        {
            _remedyActionHandler.UploadLogs(upload.id, upload.hostname, upload.zipPath);
        }

        while (_answers.TryDequeue(out var action))
        {
            try
            {
                // False means the prompt stays: a refused password was already re-added with its
                // error, and an external sign-in removes its own prompt once it succeeds.
                if (Answer(action))
                {
                    // One answered remedy of a one-of group answers the group.
                    _actionCenter.RemoveUserActions(existing => existing == action || (action.GroupId != null && (existing as Ui.UserAction)?.GroupId == action.GroupId));
                }
            }
            catch (ErrorMessageException e)
            {
                // The action returns with the error, and Add keeps a single OnResponded
                // subscription, so the user can answer again. Any other exception leaves Process,
                // and the answers still queued wait for the next call.
                action.ErrorMessage = e.ErrorMessage;
                Add(action);
            }
        }
    }

    public void Dispose()
    {
        // Every action in the centre is removed, not only those this class added.
        _actionCenter.RemoveUserActions(_ => true);
    }

    private void Add(Ui.UserAction action)
    {
        // Unsubscribing first keeps exactly one subscription when an action is added again after a
        // failed answer, so each response is queued once.
        action.OnResponded -= _answers.Enqueue;
        action.OnResponded += _answers.Enqueue;
        _actionCenter.AddUserAction(action);
    }

    /// <summary>
    /// True when the answer is done with and its prompt can go.
    /// </summary>
    private bool Answer(Ui.UserAction action)
    {
        switch (action)
        {
            // Only an update action with a kept result starts an update; a downloading prompt
            // falls to the default case and is just removed.
            case NewClientUpdateAction update when _updates.TryGetValue(update.Id, out var result):
                if (!result.StartUpdateAction(out var updateError))
                {
                    // With no error detail, a standard update-start message is shown.
                    throw new ErrorMessageException(updateError?.Message ?? DisplayMessages.ClientUpdateStartError);
                }

                return true;
            case ProfileConfigurationUpdateAction configuration:
                configuration.ApplyProfileConfiguration();
                return true;
            case EnterPasswordCredentialsAction credentials:
                // The password kinds build the same request with either the typed password or data
                // signed by the certificate; the signing runs now, when the answer is handled.
                return Validate(new EnterPasswordInfo { RemedyProperties = credentials.RemedyProperties, Password = credentials.Password }, action);
            case EnterPasswordCertificateAction certificate:
                return Validate(new EnterPasswordInfo { RemedyProperties = certificate.RemedyProperties, SignedData = certificate.CreateSignedDataFunction() }, action);
            case EnterPasswordCertificatePinAction certificatePin:
                // The PIN the user typed is passed to the signing function built in
                // HandleEnterPassword.
                return Validate(new EnterPasswordInfo { RemedyProperties = certificatePin.RemedyProperties, SignedData = certificatePin.CreateSignedDataFunction(certificatePin.Pin) }, action);
            case EnterPasswordExternalAction external:
                AnswerExternally(external);
                // False keeps the prompt; AnswerExternally removes it itself once validation
                // succeeds.
                return false;
            case MfaAction mfa:
                try
                {
                    // The seed's kind decides the extra fields: a RADIUS challenge gives its
                    // State, a push seed whether to send the password, a seed with a timeout its
                    // timeout, else 0. The cancel check always answers false.
                    _remedyActionHandler.ValidateOtp(_identityProvider, new OtpRequestInformation
                    {
                        // The security key answers a FIDO2 challenge, with the PIN the user gave, if any.
                        RemedyProperties = mfa.RemedyProperties, Otp = mfa.Seed is Types.Otp.FIDO2Otp fido2 ? _fido2Handler.Answer(fido2, mfa.Otp) : mfa.Otp,
                        Push = mfa.Push, FIDO2 = mfa.FIDO2,
                        State = (mfa.Seed as Types.Otp.RadiusChallenge)?.State,
                        SendPassword = (mfa.Seed as Types.Otp.PushOtp)?.SendPassword ?? false,
                        Timeout = (mfa.Seed as Types.Otp.OtpSeedWithTimeout)?.Timeout ?? 0
                    }, () => false);
                }
                catch (RadiusReinitializeException)
                {
                    // The RADIUS challenge was used up; the user answers a new one.
                    _remedyActionHandler.InitializeOtpSeed(_identityProvider, mfa.RemedyProperties.ProviderId, out var seed);
                    // The new seed replaces the old on the same action, which goes back to the
                    // centre with an invalid-OTP message through the catch in Process.
                    mfa.Seed = seed;
                    throw new ErrorMessageException(DisplayMessages.InvalidOtp);
                }

                return true;
            case ReasonAction reason:
                // A reason is sent through OTP validation, with the reason text as the code.
                _remedyActionHandler.ValidateOtp(_identityProvider, new OtpRequestInformation { RemedyProperties = reason.RemedyProperties, Otp = reason.Reason }, () => false);
                return true;
            // Remove both finds and drops the renewal, so it is answered once; an action with no
            // kept renewal goes to the default case and is only removed.
            case RenewalMfaAction renewal when _renewals.Remove(renewal.Id, out var consumable):
                AnswerRenewal(renewal, consumable);
                return true;
            default:
                return true;
        }
    }

    private bool Validate(EnterPasswordInfo info, Ui.UserAction action)
    {
        // On refusal the action goes straight back to the centre with the error; it keeps the
        // OnResponded subscription from its first Add, so the user can answer again.
        if (_remedyActionHandler.ValidateEnterPassword(info, out var errorMessage))
        {
            return true;
        }

        action.ErrorMessage = errorMessage;
        _actionCenter.AddUserAction(action);
        return false;
    }

    /// <summary>
    /// The user signs in again in the browser; the new proof then answers the remedy.
    /// </summary>
    private void AnswerExternally(EnterPasswordExternalAction action)
    {
        // Passed to RenewToken as a callback and also called directly; either way it reads the
        // provider's current token at the time it runs.
        void Answer()
        {
            var info = new EnterPasswordInfo
            {
                RemedyProperties = action.RemedyProperties,
                SamlToken = (_identityProvider as SamlProvider)?.Token,
                IdToken = (_identityProvider as OidcProvider)?.Token
            };
            if (Validate(info, action))
            {
                // Only this prompt is removed on success, not the rest of its group.
                _actionCenter.RemoveUserActions(existing => existing == action);
            }
        }

        // A renewal without the user (a refresh token) answers at once.
        if (CreateProviderHandler(_identityProvider).RenewToken(Answer, null, false, false))
        {
            Answer();
        }
    }

    private void AnswerRenewal(RenewalMfaAction action, RenewalMfaConsumable renewal)
    {
        try
        {
            // The onboarding OTP check is used with no seed; a null response counts as a refused
            // second factor.
            var response = _remedyActionHandler.ValidateOnBoardingOtp(_identityProvider, null, action.Otp, () => false);
            if (response == null)
            {
                renewal.OnFailure();
                return;
            }

            renewal.OnSuccess(response);
        }
        catch (OnBoardingLoginException)
        {
            // An onboarding login failure is reported as the renewal having expired rather than as
            // a wrong code.
            renewal.OnExpired();
        }
        catch (ErrorMessageException e)
        {
            Log.Warn($"Second factor for the renewal was refused: {e.Message}");
            renewal.OnFailure();
        }
    }
}
