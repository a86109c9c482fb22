using System.Text.Json.Nodes;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.FIDO2;

/// <summary>
/// The way to FIDO2 security keys plugged in over USB, through the native shim.
/// </summary>
public class Fido2OverUsbCommunication
{
    public JsonObject GetAssertion(string rpId, byte[] clientDataHash, string pin) =>
        Answer(Fido2Wrapper.shim_fido2_get_assertion(rpId, clientDataHash, clientDataHash.Length, pin, out var error), error);

    public JsonObject MakeCredential(string rpId, byte[] clientDataHash, string pin) =>
        Answer(Fido2Wrapper.shim_fido2_make_credential(rpId, clientDataHash, clientDataHash.Length, pin, out var error), error);

    /// <summary>
    /// A key that refuses (a wrong or missing PIN, no key) fails the second factor.
    /// </summary>
    private static JsonObject Answer(string answer, int error)
    {
        if (answer == null)
        {
            Log.Warn($"The security key refused: CTAP2 error 0x{error:x2}.");
            throw new ErrorMessageException(DisplayMessages.AdditionalAuthenticationFailed, $"(security key error 0x{error:x2})");
        }

        return JsonNode.Parse(answer)!.AsObject();
    }
}
