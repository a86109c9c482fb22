using CommandLine;
using CommandLine.Text;
using System.Collections.Generic;
using System.Linq;

namespace Stratus.WindowsClient.Configurator.Options;

/// <summary>
/// At least one field must be set; otherwise the command exits with -1 without sending anything. In
/// PLAP mode this verb is parsed as SetPlapOptions, and only Profile and LogLevel are forwarded.
/// Shares the "set" verb name with SetPlapOptions; only one of the two can be handed to the
/// parser at a time, or the verb would be ambiguous.
/// </summary>
[Verb("set", HelpText = "Set configuration options for service.")]
public class SetOptions : SharedSetOptions
{
    /// <summary>
    /// Builds on the shared examples so the help output lists the log level and profile
    /// examples first, then the profile, credential and certificate ones.
    /// </summary>
    [Usage]
    public static new IEnumerable<Example> Examples =>
            SharedSetOptions.Examples
                         .Concat(new List<Example> {
                                                       new("Instruct Configurator service to connect to profile",
                                                           new SetOptions {
                                                                              Profile = Constants.DefaultProfileUrl
                                                                          }),
                                                       new("Instruct Configurator service to connect to profile, with custom username",
                                                           new SetOptions {
                                                                              Profile = "https://profile.site.example:444/profile.zip", Username = "vpnuser"
                                                                          }),
                                                       new("Instruct Configurator service to connect to profile, using an appliance certificate to trust other certificates",
                                                           new SetOptions {
                                                                              Profile = "https://profile.site.example:444/profile.zip", LocalComputerCertificateName = "vpnsite.intranet"
                                                                          }),
                                                       new Example("Set credentials used for service to connect to Evsatix SDP", new SetOptions { Username = "bob", Password = "pass" }),
                                                       new Example("Set authentication certificate and password to connect to Evsatix SDP",
                                                           new SetOptions { AuthenticationCertificatePath = @"C:\certs\cert.p12", AuthenticationCertificatePassword = "pass"})
                                                   });

    [Option('u', "username", Required = false, Default = null,
        HelpText = "Set username to use when signing in to identity provider using credentials.")]
    public string Username { get; set; }

    /// <summary>
    /// This option is passed through as given, and no check here enforces that a username is also
    /// supplied.
    /// </summary>
    [Option('p', "password", Required = false, Default = null,
        HelpText = "Set password to use when signing in to identity provider using credentials.")]
    public string Password { get; set; }

    [Option('a', "authenticationcertificatepath", Required = false, Default = null,
        HelpText = "Set the absolute path to the certificate p12/pfx file to be used in certificate authentication.")]
    public string AuthenticationCertificatePath { get; set; }

    [Option('b', "authenticationcertificatepassword", Required = false, Default = null,
        HelpText = "Set the password for the certificate p12/pfx file to be used in certificate authentication.")]
    public string AuthenticationCertificatePassword { get; set; }

    /// <summary>
    /// Per the help text, any value lists the available certificates and a chosen one takes
    /// precedence over the p12/pfx file.
    /// </summary>
    [Option('m', "localcomputercertificatename", Required = false, Default = null,
        HelpText = "Set the simple subject name of the certificate in the Local Computer certificate store to be used in certificate authentication. Enter any value to get the list of available certificates. Overrides the p12/pfx file.")]
    public string LocalComputerCertificateName { get; set; }
}
