/*
 * Gives the user-facing message texts as static properties. Each property calls
 * I18NHelper.Localize with a key built from the class name and the property name, and nothing is
 * cached here, so every read looks the text up again. Renaming a property therefore also calls for
 * the matching resource key to be renamed, since the key string is written out by hand.
 */
namespace Shared.Client.Resources;

/// <summary>
/// The messages shown to the user, in the language of the resource file.
/// </summary>
public static class DisplayMessages
{
    /// <summary>
    /// This entry shows the pattern every entry follows: the key is "DisplayMessages." plus the
    /// property name, and a mismatch between the two shows up only at runtime.
    /// </summary>
    public static string AdditionalAuthenticationFailed => I18NHelper.Localize("DisplayMessages.AdditionalAuthenticationFailed");
    public static string ApiIncompatibleError => I18NHelper.Localize("DisplayMessages.ApiIncompatibleError");
    public static string CertificateFailed => I18NHelper.Localize("DisplayMessages.CertificateFailed");
    public static string ClientUpdateServiceError => I18NHelper.Localize("DisplayMessages.ClientUpdateServiceError");
    public static string ClientUpdateStartError => I18NHelper.Localize("DisplayMessages.ClientUpdateStartError");
    public static string ControllerConnectionError => I18NHelper.Localize("DisplayMessages.ControllerConnectionError");
    public static string DefaultOnBoardingOtpPushMessage => I18NHelper.Localize("DisplayMessages.DefaultOnBoardingOtpPushMessage");
    public static string InternalError => I18NHelper.Localize("DisplayMessages.InternalError");
    public static string InvalidCertificateError => I18NHelper.Localize("DisplayMessages.InvalidCertificateError");
    public static string InvalidClaimsToken => I18NHelper.Localize("DisplayMessages.InvalidClaimsToken");
    public static string InvalidControllerUrl => I18NHelper.Localize("DisplayMessages.InvalidControllerUrl");
    public static string InvalidIdentityProvider => I18NHelper.Localize("DisplayMessages.InvalidIdentityProvider");
    public static string InvalidOtp => I18NHelper.Localize("DisplayMessages.InvalidOtp");
    public static string InvalidPassword => I18NHelper.Localize("DisplayMessages.InvalidPassword");
    public static string LicenseError => I18NHelper.Localize("DisplayMessages.LicenseError");
    public static string LoginFailed => I18NHelper.Localize("DisplayMessages.LoginFailed");
    public static string NoEntitlementToken => I18NHelper.Localize("DisplayMessages.NoEntitlementToken");
    public static string NotAController => I18NHelper.Localize("DisplayMessages.NotAController");
    public static string OnBoardingFailedError => I18NHelper.Localize("DisplayMessages.OnBoardingFailedError");
    public static string PleaseContactYourAdministrator => I18NHelper.Localize("DisplayMessages.PleaseContactYourAdministrator");
    public static string ProcessFailedToStart => I18NHelper.Localize("DisplayMessages.ProcessFailedToStart");
    public static string ProfilesControlledByAdmin => I18NHelper.Localize("DisplayMessages.ProfilesControlledByAdmin");
    /// <summary>
    /// SamlAuthenticationDisplayMessages reuses this text instead of having a key of its own.
    /// </summary>
    public static string SamlFailed => I18NHelper.Localize("DisplayMessages.SamlFailed");
}
