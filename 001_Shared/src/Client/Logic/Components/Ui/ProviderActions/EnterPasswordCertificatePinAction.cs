/*
 * A user action that prompts for a certificate password together with a PIN, titled by the
 * remedy's display name. It holds the remedy properties, a settable Pin, and a function that turns
 * a string into signed data.
 */
using System;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordCertificatePinAction(
    string id,
    string message,
    RemedyProperties remedyProperties,
    Func<string, SignedData> createSignedDataFunction,
    string groupId)
    : UserAction(id, message, remedyProperties.DisplayName, groupId: groupId)
{
    public RemedyProperties RemedyProperties { get; } = remedyProperties;
    public Func<string, SignedData> CreateSignedDataFunction { get; } = createSignedDataFunction;
    /// <summary>
    /// Pin is set from outside; nothing in this type reads or clears it.
    /// </summary>
    public string Pin { get; set; }

    public override string Type => "enterPasswordCertificatePin";
}
