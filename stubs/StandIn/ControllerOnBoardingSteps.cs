// Stand-in (Linux host) for the Controller's on-boarding of a device with a second factor (E11, E12): a user
// whose entry in the JSON file has "onBoarding" ("totp", "radius" or "push") is answered 412 at sign-in
// until the device sends an on-boarding cookie this stand-in issued. The device then asks how to prove the
// second factor (a TOTP secret with its QR code, a RADIUS challenge, or a push that the stand-in approves
// after a moment), and answers it; a right answer signs the user in with a new cookie (a token signed by the
// CA, so a restarted stand-in still knows it).
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using OtpNet;
using QRCoder;

namespace StandIn;

public sealed partial class ControllerStandIn
{
    private static readonly TimeSpan OnBoardingLifetime = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan PushApproval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The sign-ins answered 412 (provider, user name and password of the request) with their user and
    /// expiry: the first factor E11 and E12 go on from.
    /// </summary>
    private readonly ConcurrentDictionary<(string, string, string), (ControllerUser User, DateTime Expires)> _onBoardings = new();

    /// <summary>
    /// The RADIUS challenges handed out (state → user name); each is answered once.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _radiusStates = new();

    private void MapOnBoardingStepsEndpoints(WebApplication app)
    {
        // E11: how the user proves the second factor.
        app.MapPost("/authentication/on-boarding/otp/initialize/", (LoginRequest login) =>
        {
            var user = PendingOnBoarding(login);
            if (user == null)
            {
                return Results.Unauthorized();
            }

            var state = Guid.NewGuid().ToString("N");
            if (user.OnBoarding == "radius")
            {
                _radiusStates[state] = user.Name;
            }

            var issuer = _config.ProfileName ?? "StandIn";
            var otpAuthUrl = $"otpauth://totp/{Uri.EscapeDataString(issuer)}:{Uri.EscapeDataString(user.Name)}?secret={user.TotpSecret}&issuer={Uri.EscapeDataString(issuer)}";
            return user.OnBoarding switch
            {
                "totp" => Results.Json(new
                {
                    type = "Secret", secret = user.TotpSecret, otpAuthUrl, inputType = "numeric",
                    barcode = Convert.ToBase64String(PngByteQRCodeHelper.GetQRCode(otpAuthUrl, QRCodeGenerator.ECCLevel.M, 4))
                }),
                "radius" => Results.Json(new { type = "RadiusChallenge", responseMessage = "Enter the code of your RADIUS token", state, inputType = "numeric" }),
                _ => Results.Json(new { type = "Push", sendPassword = false, timeout = 30 })
            };
        });

        // E12: the answer; a right one signs the user in with a new on-boarding cookie.
        app.MapPost("/authentication/on-boarding/otp/", async (LoginRequest login) =>
        {
            var user = PendingOnBoarding(login);
            if (user == null)
            {
                return Results.Json(new { failureType = "Login", message = "The sign-in has expired." }, statusCode: StatusCodes.Status401Unauthorized);
            }

            var otp = login.Otp?["otp"]?.GetValue<string>() ?? "";
            var state = login.Otp?["state"]?.GetValue<string>();
            var valid = user.OnBoarding switch
            {
                "totp" => new Totp(Base32Encoding.ToBytes(user.TotpSecret)).VerifyTotp(otp, out _, new VerificationWindow(1, 1)),
                "radius" => state != null && _radiusStates.TryRemove(state, out var name) && name == user.Name && otp == user.Otp,
                _ => otp == "push"
            };
            if (!valid)
            {
                return Results.Json(new { failureType = "Otp", message = "The code is not valid." }, statusCode: StatusCodes.Status401Unauthorized);
            }

            if (user.OnBoarding == "push")
            {
                Console.WriteLine($"push to {user.Name}: approved in {PushApproval.TotalSeconds} s");
                await Task.Delay(PushApproval);
            }

            var provider = _config.IdentityProviders.Find(p => p.Name == login.ProviderName);
            _onBoardings.TryRemove((login.ProviderName, login.Username, login.Password), out _);
            return SignIn(user, provider, Ca.CreateToken(new { onBoardedUser = user.Name, provider = provider.Name }));
        });
    }

    /// <summary>
    /// The sign-in of a proved user: 412 for a user to on-board whose device sent no cookie of this
    /// stand-in for the user and provider; else as SignIn.
    /// </summary>
    private IResult OnBoardingSignIn(LoginRequest login, ControllerUser user, ControllerIdentityProvider provider)
    {
        var cookie = Ca.ReadVerifiedToken(login.OnBoardingCookie);
        if (user?.OnBoarding == null
            || (cookie?["onBoardedUser"]?.GetValue<string>() == user.Name && cookie["provider"]?.GetValue<string>() == provider.Name))
        {
            return SignIn(user, provider);
        }

        _onBoardings[(login.ProviderName, login.Username, login.Password)] = (user, DateTime.UtcNow.Add(OnBoardingLifetime));
        return Results.Json(new { otpRequired = true, otpMessage = "This device needs your second factor once.", username = user.Name },
            statusCode: StatusCodes.Status412PreconditionFailed);
    }

    /// <summary>
    /// The user of the request's sign-in answered 412 within the last minutes; else null.
    /// </summary>
    private ControllerUser PendingOnBoarding(LoginRequest login) =>
        _onBoardings.TryGetValue((login.ProviderName, login.Username, login.Password), out var pending) && pending.Expires > DateTime.UtcNow
            ? pending.User
            : null;
}
