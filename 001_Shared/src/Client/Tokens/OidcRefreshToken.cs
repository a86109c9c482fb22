using Shared.Utility.Json;

namespace Shared.Client.Tokens;

/// <summary>
/// The stored refresh token of an OpenID Connect sign-in, with the user it belongs to.
/// </summary>
public class OidcRefreshToken
{
    public string Username { get; set; }
    public string RefreshToken { get; set; }

    /// <summary>
    /// Null when nothing is stored; throws FormatException when the text is not such a token.
    /// </summary>
    public static OidcRefreshToken CreateFromJson(string json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }

        var token = json.ToObject<OidcRefreshToken>();
        if (string.IsNullOrEmpty(token?.RefreshToken))
        {
            throw new FormatException("The stored refresh token is empty.");
        }

        return token;
    }
}
