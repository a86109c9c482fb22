/*
 * Two settings holders: AppSettings carries mutable local client switches, the Setup given at
 * construction and a multi-user flag, while ControllerDefinedClientSettings holds show-or-hide and
 * toggle values fixed at initialization, apart from NewUserOnboarding, which stays settable.
 */
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Setup;
using Shared.Ssl;

namespace Shared.Client.App
{
#nullable enable
    public class AppSettings
    {
        public bool AutoStart { get; set; }
        public bool AutoSaml { get; set; }
        public bool KeepCredentials { get; set; }
        public bool PinCaching { get; set; }
        public ClientType ClientType { get; init; }
        public bool IsMultiUser { get; }
        public bool NoIntroMessage { get; set; }
        public string? BrowserHost { get; set; }
        public Setup Setup { get; }

        public AppSettings(Setup setup)
        {
            // The shim call runs once per instance, in the constructor; IsMultiUser is true only
            // when it returns OK and, being get-only, never changes afterwards.
            IsMultiUser = (SslWrapper.shim_mum_enable() == SslWrapper.ShimMumResult.OK);
            Setup = setup;
        }
        
        public override string ToString()
        {
            // Only AutoStart and ClientType appear in the text, so the other settings are absent
            // from any log line built from it.
            return $"{nameof(AutoStart)}: {AutoStart}, {nameof(ClientType)}: {ClientType}";
        }
    }

    public class ControllerDefinedClientSettings
    {
        public ShowOrHide ListEntitlements { get; init; }
        public AttentionLevelSetting AttentionLevel { get; init; }
        public Toggle AutoStart { get; init; }
        public ShowOrHide ShowAddAndRemoveProfiles { get; init; }
        public Toggle SamlAutoSignIn { get; init; }
        public Toggle KeepMeSignedIn { get; init; }
        public ShowOrHide Quit { get; init; }
        public ShowOrHide SignOut { get; init; }
        public ShowOrHide SuspendAndResume { get; init; }
        public ShowOrHide NewUserOnboarding { get; set; }

        public override string ToString()
        {
            // All ten properties are listed, each as its name followed by its value.
            return $@"{nameof(ListEntitlements)}: {ListEntitlements}, {nameof(AttentionLevel)}: {AttentionLevel}, {nameof(AutoStart)}: {AutoStart}, {nameof(ShowAddAndRemoveProfiles)}: {ShowAddAndRemoveProfiles}, {nameof(SamlAutoSignIn)}: {SamlAutoSignIn}, {nameof(KeepMeSignedIn)}: {KeepMeSignedIn}, {nameof(Quit)}: {Quit}, {nameof(SignOut)}: {SignOut}, {nameof(SuspendAndResume)}: {SuspendAndResume}, {nameof(NewUserOnboarding)}: {NewUserOnboarding}";
        }
    }
}
