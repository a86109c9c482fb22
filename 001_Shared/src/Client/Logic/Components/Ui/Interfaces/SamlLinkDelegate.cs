/*
 * Signature of handlers given a SAML link URL and an optional instance id.
 */
namespace Shared.Client.Logic.Components.Ui.Interfaces;

public delegate void SamlLinkDelegate(string url, Guid? instance);
