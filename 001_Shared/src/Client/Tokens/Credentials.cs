/*
 * Holds an immutable username-and-password pair.
 */
namespace Shared.Client.Tokens;

/// <summary>
/// A username and password.
/// </summary>
public class Credentials(string username, string password)
{
    public string Username { get; } = username;
    public string Password { get; } = password;

    /// <summary>
    /// This lets a caller write var (username, password) = credentials.
    /// </summary>
    public void Deconstruct(out string username, out string password)
    {
        username = Username;
        password = Password;
    }

    /// <summary>
    /// The result is true when either part is null or empty.
    /// </summary>
    public bool IsNullOrEmpty() => string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password);

    /// <summary>
    /// Only the username appears, in quotes, so the password stays out of logs.
    /// </summary>
    public override string ToString() => $"'{Username}'";
}
