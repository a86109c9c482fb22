/*
 * Carries the state of a certificate sign-in: the available certificates, the chosen one and the
 * PIN flags the interface reads and sets. Choosing a different certificate by thumbprint raises
 * CleanPin. Cancelling the PIN prompt clears the PIN and raises CancelPinUi. An automated response
 * picks a certificate from the configuration and submits.
 */
using System.Collections.Generic;
using System.Security;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class CertificateLoginAction : AuthenticationLoginAction
{
    public List<SecureCertificate> Certificates { get; set; }
    public SecureCertificate SelectedCertificate { get; set; }
    public bool UsePinCaching { get; set; }
    public SecureString Pin { get; set; }
    public bool ShowPinUi { get; set; }
    public bool CancelPinUi { get; set; }
    public bool CleanPin { get; set; }
    public bool Refresh { get; set; }

    public void SetCertificateThumbprint(string certificateThumbprint)
    {
        // Comparing ids before and after means reselecting the same certificate keeps the PIN. A
        // change raises CleanPin, including a change to null when no id matches or the list is
        // null.
        var oldThumbprint = SelectedCertificate?.Id;
        SelectedCertificate = Certificates?.Find(cert => cert.Id == certificateThumbprint);
        if (oldThumbprint != SelectedCertificate?.Id)
        {
            CleanPin = true;
        }
    }

    public void SetCancelPin()
    {
        Pin = null;
        CancelPinUi = true;
    }

    /// <summary>
    /// Submits the certificate of the computer's store that the configuration names, else the one
    /// the configurator imported, else the store's first.
    /// </summary>
    public override void ServiceResponse(IConfiguratorManager configurationManager)
    {
        var name = configurationManager.LocalComputerCertificateName ?? configurationManager.AuthenticationCertificateName;
        // A certificate that is already selected is kept. With no configured name, the first in
        // the list is taken. With a name, the first whose Name matches is taken, or null if none
        // does.
        SelectedCertificate ??= Certificates?.Find(certificate => name == null || certificate.Name == name);
        Submit();
    }
}
