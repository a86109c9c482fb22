using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.Components.Ui.Extensions;

public static class LoginActionExtensions
{
    /// <summary>
    /// Marks a form that can remember credentials as being filled by an automatic sign-in.
    /// </summary>
    public static void SetAutoLoginOngoingIfApplicable(this ILoginAction action, bool autoLoginOngoing)
    {
        if (action is IAuthenticationsAction authenticationsAction)
        {
            authenticationsAction.AutoLoginOngoing = autoLoginOngoing;
        }
    }

    /// <summary>
    /// The first sign-in form among the pending actions, or null.
    /// </summary>
    public static ILoginAction FindFirstLoginAction(this List<IAction> actions) => actions.OfType<ILoginAction>().FirstOrDefault();
}
