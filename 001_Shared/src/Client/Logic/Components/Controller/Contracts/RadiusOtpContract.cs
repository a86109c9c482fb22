/*
 * Adds the State string of a RADIUS challenge to the OTP contract it inherits.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class RadiusOtpContract : OtpContract
{
    public string State { get; set; }
}
