/*
 * A user action that prompts for a certificate password and takes its title from the remedy's
 * display name. It keeps the remedy properties and a function that takes no input and yields
 * signed data, for whoever handles the prompt.
 */
using System;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordCertificateAction(
    string id,
    string message,
    RemedyProperties remedyProperties,
    Func<SignedData> createSignedDataFunction,
    string groupId)
    : UserAction(id, message, remedyProperties.DisplayName, groupId: groupId)
{
    public RemedyProperties RemedyProperties { get; } = remedyProperties;
    /// <summary>
    /// Takes no argument, unlike the function of the PIN variant, which receives a string.
    /// </summary>
    public Func<SignedData> CreateSignedDataFunction { get; } = createSignedDataFunction;
    public override string Type => "enterPasswordCertificate";
}
