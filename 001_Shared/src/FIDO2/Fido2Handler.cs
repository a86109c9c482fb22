using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.FIDO2;

/// <summary>
/// Answers FIDO2 challenges of the identity provider with the user's security key.
/// </summary>
public class Fido2Handler(Fido2OverUsbCommunication communication)
{
    protected Fido2OverUsbCommunication Communication { get; } = communication;

    /// <summary>
    /// The one-time password that answers the seed: its challenge is the WebAuthn options (JSON: the
    /// challenge, and rpId, or rp with the user for a registration); the answer is the WebAuthn
    /// credential (JSON: id, rawId, type, response with clientDataJSON and what the key gave). The
    /// PIN may be null where the key does not ask for one.
    /// </summary>
    public string Answer(FIDO2Otp seed, string pin)
    {
        var options = JsonNode.Parse(seed.Challenge)!;
        var rpId = (string)options["rpId"] ?? (string)options["rp"]?["id"];
        var clientData = JsonSerializer.SerializeToUtf8Bytes(new
        {
            type = seed.IsRegistrationFlow ? "webauthn.create" : "webauthn.get",
            challenge = (string)options["challenge"],
            origin = "https://" + rpId
        });
        var hash = SHA256.HashData(clientData);
        var response = seed.IsRegistrationFlow ? Communication.MakeCredential(rpId, hash, pin) : Communication.GetAssertion(rpId, hash, pin);
        var id = (string)response["credentialId"];
        response.Remove("credentialId");
        response["clientDataJSON"] = Base64Url.EncodeToString(clientData);
        return new JsonObject { ["id"] = id, ["rawId"] = id, ["type"] = "public-key", ["response"] = response }.ToJsonString();
    }
}
