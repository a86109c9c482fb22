/*
 * Carries out at the Controller what the user answered to gateway remedies: starting OTP seeds,
 * validating OTPs, entered passwords and onboarding OTPs, and uploading log packages. Bool results
 * report success, and ValidateEnterPassword hands back an error message through its out parameter;
 * the isCanceled functions are polled by the handler to stop waiting.
 */
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Carries out the user's answers to the remedies a gateway asks for, at the Controller.
/// </summary>
public interface IRemedyActionHandler
{
    bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed);

    void ValidateOtp(IdentityProvider identityProvider, OtpRequestInformation info, Func<bool> isCanceled);

    bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage);

    void UploadLogs(string id, string hostname, string zipPath);

    PostAuthenticationResponse ValidateOnBoardingOtp(IdentityProvider identityProvider, IOtpSeed seed, string otp, Func<bool> isCanceled);
}
