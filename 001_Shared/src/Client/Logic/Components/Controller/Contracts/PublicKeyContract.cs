/*
 * Carries a public key as a single string in a message body.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class PublicKeyContract
{
    public string PublicKey { get; set; }
}
