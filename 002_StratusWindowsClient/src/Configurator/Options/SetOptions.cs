using CommandLine;
using CommandLine.Text;
using System.Collections.Generic;
using System.Linq;

namespace Stratus.WindowsClient.Configurator.Options;

/// <summary>
/// At least one field must be set; otherwise the command exits with -1 without sending anything. In
/// PLAP mode this verb is parsed as SetPlapOptions, and only Profile and LogLevel are forwarded.
/// </summary>
[Verb("set", HelpText = "Set configuration and start the service.")]
public class SetOptions : SharedOptions
{
    [Usage]
    public static IEnumerable<Example> Examples =>
            SharedOptions.Examples
                         .Concat(new List<Example> {
                                                       new("Instruct Configurator service to connect to profile",
                                                           new SetOptions {
                                                                              Profile = Constants.DefaultProfileUrl
                                                                          }),
                                                       new("Instruct Configurator service to connect to profile",
                                                           new SetOptions {
                                                                              Profile = "https://profile.site.example:444/profile.zip"
                                                                          }),
                                                       new("Instruct Configurator service to connect to profile, with custom username",
                                                           new SetOptions {
                                                                              Profile = "https://profile.site.example:444/profile.zip", Username = "vpnuser"
                                                                          }),
                                                       new("Instruct Configurator service to connect to profile, using an appliance certificate to trust other certificates",
                                                           new SetOptions {
                                                                              Profile = "https://profile.site.example:444/profile.zip", LocalComputerCertificateName = "vpnsite.intranet"
                                                                          }),
                                                   });

    [Option('p', "profile",
            Required = false,
            HelpText = "Profile to connect service to")]
    public string? Profile { get; set; }

    [Option('u', "username",
            Required = false,
            HelpText = "Username")]
    public string? Username { get; set; }

    /// <summary>
    /// This option is passed through as given, and no check here enforces that a username is also
    /// supplied.
    /// </summary>
    [Option("password",
            Required = false,
            HelpText = "Password. Requires username.")]
    public string? Password { get; set; }

    [Option("client-certificate",
            Required = false,
            HelpText = "Path to client certificate file")]
    public string? AuthenticationCertificatePath { get; set; }

    /// <summary>
    /// Despite its help text, this value is sent as the client certificate's password.
    /// </summary>
    [Option("password-client-certificate",
            Required = false,
            HelpText = "Path to client certificate file")]
    public string? AuthenticationCertificatePassword { get; set; }

    [Option("certificate-name",
            Required = false,
            HelpText = "Certificate to use when making calls to appliance, i.e. client or where to trust from")]
    public string? LocalComputerCertificateName { get; set; }
}
