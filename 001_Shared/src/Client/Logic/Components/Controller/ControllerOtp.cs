using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Controller;

public static class ControllerOtp
{
    /// <summary>
    /// Failures other than invalid input always give InternalError. Push and FIDO2 failures take precedence over
    /// the generic invalid-OTP message.
    /// </summary>
    public static string GetOtpErrorMessage(bool isPush, bool isFIDO2, bool isInvalidInput)
    {
        var errorMessage = DisplayMessages.InvalidOtp;
        if (!isInvalidInput)
        {
            errorMessage = DisplayMessages.InternalError;
        }
        else if (isPush || isFIDO2)
        {
            errorMessage = DisplayMessages.AdditionalAuthenticationFailed;
        }

        return errorMessage;
    }
}
