namespace Shared.Client.Tokens;

/// <summary>
/// The token the Controller issues at sign-in: the raw token, sent back on every request, and what
/// it says about the user.
/// </summary>
public class ClaimsToken
{
    public string Token { get; set; }
    public ClaimsTokenInfo Info { get; set; }

    public override string ToString() => $"ClaimsToken [{Info?.TokenId}] of '{Info?.Username}', expires {Info?.ExpirationTime:u}";
}
