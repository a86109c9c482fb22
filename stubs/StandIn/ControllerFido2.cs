// Stand-in (Linux host) for the Controller's FIDO2 second factor: for a user marked "fido2" in the JSON
// file, E8 answers a FIDO2 seed whose challenge is WebAuthn options with a fresh challenge (creation
// options while the user has no registered key), and E10 checks the WebAuthn credential the client
// answers with: its client data names that challenge, its authenticator data the relying party and the
// user's presence, and its signature (ECDSA P-256 with SHA-256 over authenticatorData + SHA-256 of
// clientDataJSON) verifies with the registered public key; a registration (self-attested) registers
// its public key, in memory.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace StandIn;

public sealed partial class ControllerStandIn
{
    /// <summary>
    /// The challenge last issued to each FIDO2 user, with the relying party it was issued for.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Challenge, string RpId)> _fido2Challenges = new();

    /// <summary>
    /// E8's seed for a FIDO2 user, with a fresh challenge for the relying party rpId; else null.
    /// </summary>
    private IResult Fido2Seed(string username, string rpId)
    {
        if (_config.Users.Find(u => u.Name == username) is not { Fido2: true } user)
        {
            return null;
        }

        var challenge = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        _fido2Challenges[username] = (challenge, rpId);
        var registration = user.Fido2PublicKey == null;
        object options = registration
            ? new
            {
                challenge,
                rp = new { id = rpId, name = _config.ProfileName },
                user = new { id = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(username)), name = username, displayName = username },
                pubKeyCredParams = new[] { new { type = "public-key", alg = -7 } }
            }
            : new { challenge, rpId, userVerification = "discouraged" };
        return Results.Json(new { type = "Fido2", challenge = JsonSerializer.Serialize(options, Json), isRegistrationFlow = registration });
    }

    /// <summary>
    /// Whether otp is the WebAuthn credential that answers the user's last challenge, which it uses
    /// up either way; a registration registers its key.
    /// </summary>
    private bool Fido2Verified(string username, string otp)
    {
        if (_config.Users.Find(u => u.Name == username) is not { Fido2: true } user || !_fido2Challenges.TryRemove(username, out var issued))
        {
            return false;
        }

        try
        {
            var response = JsonNode.Parse(otp)!["response"]!;
            var clientDataJson = Base64Url.DecodeFromChars((string)response["clientDataJSON"]);
            var clientData = JsonNode.Parse(clientDataJson)!;
            var authenticatorData = Base64Url.DecodeFromChars((string)response["authenticatorData"]);
            var registration = user.Fido2PublicKey == null;
            var publicKey = registration ? (string)response["publicKey"] : user.Fido2PublicKey;
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Base64Url.DecodeFromChars(publicKey), out _);
            var verified = (string)clientData["type"] == (registration ? "webauthn.create" : "webauthn.get")
                           && (string)clientData["challenge"] == issued.Challenge
                           && authenticatorData.AsSpan(0, 32).SequenceEqual(SHA256.HashData(Encoding.UTF8.GetBytes(issued.RpId)))
                           && (authenticatorData[32] & 0x01) != 0
                           && key.VerifyData((byte[])[.. authenticatorData, .. SHA256.HashData(clientDataJson)], Base64Url.DecodeFromChars((string)response["signature"]),
                                             HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            if (verified && registration)
            {
                user.Fido2PublicKey = publicKey;
                Console.WriteLine($"fido2: {username} registered the key {publicKey}");
            }

            return verified;
        }
        catch (Exception e) when (e is JsonException or FormatException or CryptographicException or NullReferenceException or InvalidOperationException
                                      or ArgumentException)
        {
            return false;
        }
    }
}
