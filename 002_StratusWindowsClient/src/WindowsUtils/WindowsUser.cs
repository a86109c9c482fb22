namespace Stratus.WindowsClient.WindowsUtils;

/// <summary>
/// The user of a Windows session, by account name and domain.
/// </summary>
public class WindowsUser
{
    public WindowsUser(string name, string domain)
    {
        Name = name;
        Domain = domain;
    }

    public string Name { get; }

    public string Domain { get; }

    public string CreateUserString() => CreateUserString(Name, Domain);

    /// <summary>
    /// "domain\name" in lower case, as Windows account names do not differ by case: the same
    /// string for a user however the logon screen spelled it.
    /// </summary>
    public static string CreateUserString(string username, string domain) => $"{domain}\\{username}".ToLowerInvariant();
}
