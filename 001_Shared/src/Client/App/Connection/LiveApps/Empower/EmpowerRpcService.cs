/*
 * Takes calls from the UI side of a live app connection, wraps each one in a contract object and
 * its matching contract-logic class, and passes the pair to the shared incomingContractLogic;
 * whatever ContractResponse returns becomes the call's result. A few calls skip the contract path
 * and go straight to statusProvider, or to Logout, Suspend and Resume on incomingContractLogic.
 * Two private gates decide which connection may call what: OnlyAllowMainConnection admits the main
 * connection and any web connection, and NotAllowedOnWeb rejects web connections. Gated methods
 * log first, then run their gates, and only then build their contract.
 */
using System;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.DeviceClaims;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
    /// <summary>
    /// The two flags and the instance id come from the constructor and never change, so an instance
    /// applies one fixed set of permissions to every call it gets. Methods that call neither gate,
    /// such as setLocale, getEntitlements, appTriggered and most respond* replies, run for every
    /// connection: main or secondary, web or not.
    /// </summary>
    public class EmpowerRpcService(
        Logic.Components.Ui.StatusProvider statusProvider,
        EmpowerIncomingContractLogic incomingContractLogic,
        bool isMainConnection,
        bool isWeb,
        Guid liveAppInstance)
    {
        // ReSharper disable once IdentifierTypo
        public void ready(bool autoLogin = true, string? storedSettingsBlob = null)
        {
            // ready calls no gate, so any connection can trigger it. Its web check reads
            // ClientType from statusProvider.AppSettings, not the isWeb constructor flag. The
            // method returns void, so the web-only login-error response below is discarded and the
            // caller gets nothing back.
            statusProvider.Ready(new ReadyParams { AutoLogin = autoLogin, StoredSettingsBlob = storedSettingsBlob });
            // Should this be generic outside of removing login errors? we're only concerned about this on web.
            if (statusProvider.AppSettings.ClientType == ClientType.Web)
                incomingContractLogic.ContractResponse<RespondGenericContract>(new RemoveLoginErrorContractLogic(new RespondGenericContract()));
        }

        public object? setProfile(string profile)
        {
            // The log line runs before the gate, so a rejected call still leaves this debug entry.
            Log.Debug($"setProfile to '{profile}'");
            // The check runs before the contract is built. A rejected call therefore never
            // reaches incomingContractLogic.
            OnlyAllowMainConnection();
            return incomingContractLogic.ContractResponse(new SetProfileContractLogic(new SetProfileContract { Profile = profile }));
        }

        public object? removeProfile(string profile)
        {
            Log.Debug($"removeProfile '{profile}'");
            // Both gates together admit only a main connection that is not web. The order decides
            // the error. A secondary non-web connection fails the first check with the
            // main-connection message. A web connection passes the first check, because it returns
            // for isWeb, and then fails the second with "Not allowed". Both throw code -10, so
            // only the message tells the two cases apart.
            OnlyAllowMainConnection();
            NotAllowedOnWeb();
            // Removal reuses SetProfileContract. The logic class, RemoveProfileContractLogic,
            // selects the action, not the contract type.
            return incomingContractLogic.ContractResponse(new RemoveProfileContractLogic(new SetProfileContract { Profile = profile }));
        }

        public object? setAutoStart(bool autoStart)
        {
            Log.Debug($"SetAutoStart to '{autoStart}'");
            OnlyAllowMainConnection();
            NotAllowedOnWeb();
            return incomingContractLogic.ContractResponse(new SetAutoStartContractLogic(new SetAutoStartContract { AutoStart = autoStart }));
        }

        public object? setAutoSaml(bool autoSaml)
        {
            Log.Debug($"SetAutoSaml to '{autoSaml}'");
            // There is no web gate here, unlike setAutoStart. Web connections pass
            // OnlyAllowMainConnection, so they may change this setting too.
            OnlyAllowMainConnection();
            return incomingContractLogic.ContractResponse(new SetAutoSamlContractLogic(new SetAutoSamlContract { AutoSaml = autoSaml }));
        }

        public object? setKeepCredentials(bool enabled)
        {
            Log.Debug($"SetKeepCredentials to '{enabled}'");
            // Web connections may call this as well, because only the main-connection gate
            // applies.
            OnlyAllowMainConnection();
            return incomingContractLogic.ContractResponse(new SetKeepCredentialsContractLogic(new SetKeepCredentialsContract { KeepCredentials = enabled }));
        }

        public object? setPinCaching(bool pinCaching)
        {
            Log.Debug($"SetPinCaching to '{pinCaching}'");
            OnlyAllowMainConnection();
            // Keep pin caching off for web.
            NotAllowedOnWeb();
            return incomingContractLogic.ContractResponse(new SetPinCachingContractLogic(new SetPinCachingContract { PinCaching = pinCaching }));
        }

        public object? verifyUserApproval(string? a = null)
        {
            Log.Debug("VerifyUserApproval");
            OnlyAllowMainConnection();
            // The optional argument is ignored. The contract carries no caller data, so
            // VerifyUserApprovalContractLogic alone defines the action.
            return incomingContractLogic.ContractResponse(new VerifyUserApprovalContractLogic(new VerifyUserApprovalContract()));
        }

        public object? setProvidedUrl(string url)
        {
            Log.Debug($"SetProvidedUrl with '{url}'");
            OnlyAllowMainConnection();
            // Web client doesn't support custom urls. it isn't necessary.
            NotAllowedOnWeb();
            // Uses the same SetMimeUrlContractLogic as setMimeUrl. Here AutoLogin keeps the
            // contract's default, while setMimeUrl passes the caller's value.
            return incomingContractLogic.ContractResponse(new SetMimeUrlContractLogic(new UrlContract{ Url = url }));
        }

        public object? validateUrl(string url)
        {
            Log.Debug($"ValidateUrl with '{url}'");
            OnlyAllowMainConnection();
            // Web client doesn't support custom urls.
            NotAllowedOnWeb();
            // Same UrlContract as setProvidedUrl, but a separate logic class handles it, and
            // AutoLogin is left at its default.
            return incomingContractLogic.ContractResponse(new ValidateUrlContractLogic(new UrlContract{ Url = url }));
        }

        public object? setMimeUrl(string url, bool autoLogin)
        {
            Log.Debug($"SetMimeUrl with '{url}', autoLogin: {autoLogin}");
            OnlyAllowMainConnection();
            NotAllowedOnWeb();
            return incomingContractLogic.ContractResponse(new SetMimeUrlContractLogic(new UrlContract{ Url = url, AutoLogin = autoLogin }));
        }

        public object? setLocale(string locale)
        {
            Log.Debug($"setLocale to '{locale}'");
            // No gate applies, so any connection, secondary or web, may change the locale.
            return incomingContractLogic.ContractResponse(new SetLocaleContractLogic(new SetLocaleContract { Locale = locale }));
        }

        public object? loginCredentials(string username, string password, bool rememberMe = false, bool useStoredCredentials = false)
        {
            // Only the username is logged; the password goes into the contract alone. RememberMe
            // and UseStoredCredentials are false when the caller leaves them out.
            Log.Debug($"LoginCredentials with username '{username}'");
            OnlyAllowMainConnection();
            return incomingContractLogic.ContractResponse(new LoginCredentialsContractLogic(new LoginCredentialsContract
            {
                Username = username,
                Password = password,
                RememberMe = rememberMe,
                UseStoredCredentials = useStoredCredentials
            }));
        }

        public object? loginSaml(string? a = null)
        {
            Log.Debug($"LoginSaml");
            OnlyAllowMainConnection();
            // The constructor's liveAppInstance goes into the contract. This method and
            // switchUserExternal are the only places that use that value.
            return incomingContractLogic.ContractResponse(new LoginSamlContractLogic(new LoginSamlContract{ LiveAppInstance = liveAppInstance }));
        }

        // ReSharper disable once IdentifierTypo
        public object? switchUserExternal(string? a = null)
        {
            Log.Debug($"SwitchUserExternal");
            OnlyAllowMainConnection();
            // Same logic class and instance id as loginSaml. The only difference in the contract
            // it sends is SwitchUser = true.
            return incomingContractLogic.ContractResponse(new LoginSamlContractLogic(new LoginSamlContract { SwitchUser = true , LiveAppInstance = liveAppInstance}));
        }

        public object? loginCertificate(string? thumbprint)
        {
            Log.Debug($"LoginCertificate");
            OnlyAllowMainConnection();
            // A null thumbprint is accepted and passed on unchanged; this method does no check of
            // its own.
            return incomingContractLogic.ContractResponse(new LoginCertificateContractLogic(new LoginCertificateContract { Thumbprint = thumbprint }));
        }

        public object? loginCertificatePin(string? pin)
        {
            Log.Debug($"LoginCertificatePin");
            OnlyAllowMainConnection();
            // The PIN is kept out of the log line and passed only in the contract.
            return incomingContractLogic.ContractResponse(new LoginCertificatePinContractLogic(new LoginCertificateContract { Pin = pin }));
        }

        public object? loginCertificatePinCancel(string? a = null)
        {
            Log.Debug($"LoginCertificatePinCancel");
            OnlyAllowMainConnection();
            // Uses the same logic class as loginCertificatePin. Pin stays unset and CancelPin is
            // true, so the contract's fields carry the difference between entering and cancelling
            // a PIN.
            return incomingContractLogic.ContractResponse(new LoginCertificatePinContractLogic(new LoginCertificateContract { CancelPin = true }));
        }

        public object? loginCertificateRefresh(string? a = null)
        {
            Log.Debug($"loginCertificateRefresh");
            OnlyAllowMainConnection();
            // Refresh = true goes through its own LoginCertificateRefreshLogic, not the PIN logic,
            // even though it uses the same contract type.
            return incomingContractLogic.ContractResponse(new LoginCertificateRefreshLogic(new LoginCertificateContract { Refresh = true }));
        }

        public object? loginMfaCode(string? pin)
        {
            Log.Debug($"LoginMfaCode");
            OnlyAllowMainConnection();
            return incomingContractLogic.ContractResponse(new LoginMfaCodeContractLogic(new LoginMfaCodeContract { Pin = pin }));
        }

        public object? loginMfaFido2(string? a = null)
        {
            Log.Debug($"LoginMfaFido2");
            OnlyAllowMainConnection();
            // EmptyContract carries no data, so LoginMfaFido2ContractLogic alone defines what
            // happens.
            return incomingContractLogic.ContractResponse(new LoginMfaFido2ContractLogic(new EmptyContract()));
        }

        public object? loginMfaFido2Pin(string? pin)
        {
            Log.Debug($"LoginMFaFido2Pin");
            OnlyAllowMainConnection();
            // Reuses LoginMfaCodeContract for the FIDO2 PIN. The logic class decides how the PIN
            // is used.
            return incomingContractLogic.ContractResponse(new LoginMfaFido2PinContractLogic(new LoginMfaCodeContract { Pin = pin }));
        }

        public object? loginMfaPush(string? a = null)
        {
            Log.Debug($"LoginMfaPush");
            OnlyAllowMainConnection();
            return incomingContractLogic.ContractResponse(new LoginMfaPushContractLogic(new EmptyContract()));
        }

        public object? removeLoginError(string? a = null)
        {
            Log.Debug($"removeLoginError");
            OnlyAllowMainConnection();
            // The same contract and logic that ready sends for web clients, but here it sits
            // behind the main-connection gate and its result is returned to the caller.
            return incomingContractLogic.ContractResponse(new RemoveLoginErrorContractLogic(new RespondGenericContract()));
        }

        public object? abortProfileSelection(string? a = null)
        {
            Log.Debug($"AbortProfileSelection");
            OnlyAllowMainConnection();
            return incomingContractLogic.ContractResponse(new AbortProfileSelectionContractLogic(new EmptyContract()));
        }

        // ReSharper disable once IdentifierTypo
        public object? cancelAutoLogin(string? a = null)
        {
            Log.Debug($"CancelAutoLogin");
            OnlyAllowMainConnection();
            return incomingContractLogic.ContractResponse(new CancelAutoLoginContractLogic(new EmptyContract()));
        }
 
        public object? cancelLogin(string? a = null)
        {
            Log.Debug($"CancelLogin");
            OnlyAllowMainConnection();
            return incomingContractLogic.ContractResponse(new CancelLoginContractLogic(new EmptyContract()));
        }

        public void logout(string? a = null)
        {
            Log.Debug($"Logout");
            OnlyAllowMainConnection();
            // Logout runs without a contract, and nothing is returned. Web connections may log
            // out, because only the main-connection gate applies.
            incomingContractLogic.Logout();
        }

        public void suspend(string? a = null)
        {
            Log.Debug($"Suspend");
            // Suspend and resume shouldn't be called as these api's have no purpose with web client login. (no configurator/presenter)
            NotAllowedOnWeb();
            incomingContractLogic.Suspend();
        }

        public void resume(string? a = null)
        {
            Log.Debug($"Resume");
            // Suspend and resume shouldn't be called as these api's have no purpose with web client login. (no configurator/presenter)
            NotAllowedOnWeb();
            // Gated like suspend: any non-web connection may call it.
            incomingContractLogic.Resume();
        }

        public void quit(string? a = null)
        {
            Log.Info("Quit request received from UI.");
            OnlyAllowMainConnection();
            NotAllowedOnWeb();
            // Calls the same Logout as logout but passes true. Unlike logout, it also rejects web
            // connections, so only a main non-web connection can quit.
            incomingContractLogic.Logout(true);
        }

        public object? respondMotd(string id)
        {
            Log.Debug($"respondMotd with id: {id}");
            // Ungated. The caller's id is passed on unchanged, so matching it to a pending message
            // is left to RespondMotdContractLogic.
            return incomingContractLogic.ContractResponse(new RespondMotdContractLogic(new RespondGenericContract { Id = id }));
        }

        public object? respondUnsupportedShortcut(string id)
        {
            Log.Debug($"respondUnsupportedShortcut with id: {id}");
            return incomingContractLogic.ContractResponse(new RespondUnsupportedShortcutContractLogic(new RespondGenericContract { Id = id }));
        }

        public object? activateUserAction(string id)
        {
            Log.Debug($"activateUserAction with id: {id}");
            return incomingContractLogic.ContractResponse(new ActivateActionContractLogic(new UserActionContract { Id = id }));
        }

        public object? deactivateUserAction(string id)
        {
            Log.Debug($"deactivateUserAction with id: {id}");
            return incomingContractLogic.ContractResponse(new DeactivateActionContractLogic(new UserActionContract { Id = id }));
        }

        public object? respondMessage(string id)
        {
            Log.Debug($"RespondMessage with id: {id}");
            return incomingContractLogic.ContractResponse(new RespondMessageContractLogic(new RespondGenericContract { Id = id }));
        }

        public object? respondReason(string id, string reason)
        {
            Log.Debug($"RespondReason with id:{id} and reason: {reason}");
            // Both id and reason are written to the debug log before being handed on.
            return incomingContractLogic.ContractResponse(new RespondReasonContractLogic(new RespondReasonContract { Id = id, Reason = reason }));
        }

        public object? respondRenewCredentials(string id, string password)
        {
            Log.Debug($"RespondRenewCredentials with id: {id}");
            // Only the id is logged; the password goes into RespondCredentialsContract alone.
            return incomingContractLogic.ContractResponse(new RespondRenewCredentialsContractLogic(new RespondCredentialsContract { Id = id, Password = password }));
        }
        
        public object? respondRenewCertificate(string id)
        {
            Log.Debug($"RespondRenewCertificate with id: {id}");
            return incomingContractLogic.ContractResponse(new RespondRenewCertificateContractLogic(new RespondGenericContract { Id = id }));
        }

        public object? respondRenewCertificatePin(string id, string pin)
        {
            Log.Debug($"RespondRenewCertificatePin with id: {id}");
            // The PIN is left out of the log and travels only in the contract.
            return incomingContractLogic.ContractResponse(new RespondRenewCertificatePinContractLogic(new RespondCertificatePinContract { Id = id, Pin = pin }));
        }

        // ReSharper disable once IdentifierTypo
        public object? respondRenewExternal(string id)
        {
            Log.Debug($"RespondRenewExternal with id: {id}");
            return incomingContractLogic.ContractResponse(new RespondRenewExternalContractLogic(new RespondGenericContract { Id = id }));
        }

        public object? respondMfaCode(string id, string pin)
        {
            Log.Debug($"RespondMfaCode with id: {id}");
            // Only the id is logged; the MFA pin is passed only in RespondMfaContract.
            return incomingContractLogic.ContractResponse(new RespondMfaContractLogic(new RespondMfaContract { Id = id, Pin = pin }));
        }

        public object? respondMfaFido2(string id)
        {
            Log.Debug($"RespondMfaFido2 with id: {id}");
            return incomingContractLogic.ContractResponse(new RespondMfaFido2ContractLogic(new RespondGenericContract { Id = id } ));
        }

        public object? respondMfaFido2Pin(string id, string pin)
        {
            Log.Debug($"RespondMfaFido2Pin with id: {id}");
            return incomingContractLogic.ContractResponse(new RespondMfaFido2PinContractLogic(new RespondMfaContract { Id = id, Pin = pin} ));
        }

        public object? respondMfaPush(string id)
        {
            Log.Debug($"RespondMfaPush with id: {id}");
            // The push reply sends a UserActionContract rather than RespondGenericContract,
            // although it carries only the id.
            return incomingContractLogic.ContractResponse(new RespondMfaPushContractLogic(new UserActionContract { Id = id } ));
        }

        public object? respondEnterPassword(string id, string password)
        {
            Log.Debug($"respondEnterPassword with id: {id}");
            // As with renewal, the password is kept out of the log line.
            return incomingContractLogic.ContractResponse(new RespondEnterPasswordContractLogic(new RespondCredentialsContract { Id = id, Password = password }));
        }

        public object? respondEnterPasswordCertificate(string id)
        {
            Log.Debug($"respondEnterPasswordCertificate with id: {id}");
            return incomingContractLogic.ContractResponse(new RespondEnterPasswordCertificateContractLogic(new RespondGenericContract { Id = id }));
        }

        /// <summary>
        /// With a pin, this two-argument overload uses
        /// RespondEnterPasswordCertificatePinContractLogic and RespondCertificatePinContract. The
        /// one-argument form above uses the non-PIN logic. Both overloads log the same text, so the
        /// log alone does not show which one ran.
        /// </summary>
        public object? respondEnterPasswordCertificate(string id, string pin)
        {
            Log.Debug($"respondEnterPasswordCertificate with id: {id}");
            return incomingContractLogic.ContractResponse(new RespondEnterPasswordCertificatePinContractLogic(new RespondCertificatePinContract { Id = id, Pin = pin }));
        }

        public object? respondEnterPasswordExternal(string id)
        {
            Log.Debug($"respondEnterPasswordExternal with id:{id}");
            return incomingContractLogic.ContractResponse(new RespondEnterPasswordExternalContractLogic(new RespondGenericContract { Id = id }));
        }

        public object? respondClientUpdate(string id)
        {
            Log.Debug($"respondClientUpdate with id: {id}");
            // This reply and respondProfileConfigurationUpdate are the only respond* methods
            // behind the main-connection gate; the other replies accept any connection.
            OnlyAllowMainConnection();
            return incomingContractLogic.ContractResponse(new RespondClientUpdateContractLogic(new RespondGenericContract { Id = id }));
        }

        public object? respondProfileConfigurationUpdate(string id)
        {
            Log.Debug($"respondProfileConfigurationUpdate");
            OnlyAllowMainConnection();
            return incomingContractLogic.ContractResponse(new RespondProfileConfigurationUpdateContractLogic(new RespondGenericContract{Id = id}));
        }

        public object? triggerUserActionBack(string id)
        {
            Log.Debug($"respondUserActionBack");
            OnlyAllowMainConnection();
            // Main-connection gated, so a secondary non-web connection gets the -10 error here.
            return incomingContractLogic.ContractResponse(new RespondUserActionBackLogic(new RespondGenericContract { Id = id }));
        }

        public object? appTriggered(string id)
        {
            Log.Debug($"appTriggered with id: {id}");
            // No gate applies. The id goes into AppTriggeredContract unchanged.
            return incomingContractLogic.ContractResponse(new AppTriggeredContractLogic(new AppTriggeredContract{ Id = id }));
        }

        public object? appCancelled(string? id = null)
        {
            Log.Debug($"respondAppCancelled with id: {id}");
            // id may be left out. It then reaches AppCancelledContract as null.
            return incomingContractLogic.ContractResponse(new AppCancelledContractLogic(new AppCancelledContract{Id = id}));
        }

        public string? saveLogs(string? a = null)
        {
            Log.Debug("saveLogs");
            // Bypasses incomingContractLogic and returns statusProvider's string as it is, null
            // included. Any connection may call it.
            return statusProvider.SaveLogs();
        }

        public object? getEntitlements(string? a = null)
        {
            Log.Debug("getEntitlements");
            return incomingContractLogic.ContractResponse(new GetEntitlementsContractLogic(new EmptyContract()));
        }

        public object? systemInformation(string locale, string os, string deviceId, BrowserInformation browser, string host)
        {
            // Only locale, os and deviceId are logged. Browser and host go into the contract
            // without being logged.
            Log.Debug($"systemInformation with locale {locale}, os {os}, deviceId {deviceId}");
            return incomingContractLogic.ContractResponse(new SetSystemInformationContractLogic(new SetSystemInformationContract
                {
                    Locale = locale,
                    Os = os,
                    DeviceId = deviceId,
                    Browser = browser,
                    Host = host
                }
            ));
        }

        public void portalBannerShown()
        {
            Log.Debug($"Portal introduction banner has been shown");
            // Goes straight to statusProvider, with no contract and no gate.
            statusProvider.PortalIntroductionShown();
        }

        public void setNoIntroMessage()
        {
            Log.Debug($"setNoIntroMessage received");
            // Always passes true, so no call through this method can turn the no-intro setting
            // back off.
            statusProvider.SetNoIntroMessage(true);
        }

        public void reloadWebProfiles()
        {
            Log.Warn($"reloadWebProfiles: Should only be used for debug. If you're seeing this, something is wrong.");
            // No gate applies, so any connection can trigger a reload, and each call writes this
            // warning.
            statusProvider.ReloadWebProfiles();
        }
        /// <summary>
        /// Throws for web connections and returns for all others. The exception is a
        /// LocalRpcException, so StreamJsonRpc reports it to the caller as an error
        /// response with code -10 and does not treat it as a local crash. Callers run this before
        /// creating any contract, so a rejected call has no side effect beyond its log line.
        /// </summary>
        private void NotAllowedOnWeb()
        {
            // isWeb is fixed for the instance, so a non-web connection always returns here and
            // never throws.
            if (!isWeb)
                return;

            Log.Warn("Web Client attempted an API that is not allowed.");
            throw new LocalRpcException("Not allowed") { ErrorCode = -10 };
        }

        private void OnlyAllowMainConnection()
        {
            // Returns when either flag is true, so a web connection passes even when it is not the
            // main one. Methods that must also exclude web call NotAllowedOnWeb as well. Only a
            // connection with isMainConnection = false and isWeb = false reaches the throw.
            if (isMainConnection || isWeb)
                return;

            // Enforce JSON-RPC exception
            Log.Warn("API requires main connection");
            // Uses the same -10 code as NotAllowedOnWeb; only the message distinguishes the two
            // rejections.
            throw new LocalRpcException("API can only be called from main connection") { ErrorCode = -10 };
        }
    }
}
