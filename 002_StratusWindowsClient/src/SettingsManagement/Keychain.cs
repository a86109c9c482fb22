using CredentialManagement;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Stratus.WindowsClient.SettingsManagement;


/// <summary>
/// Stores and fetches credentials, certificate PINs and custom values
/// as generic credentials in the Windows Credential Manager.
/// </summary>
public class  Keychain
{
    // Keychain target
    private const string CertificatePinName = "EvsatixCertificatePin";
    
    // Storing custom values
    private readonly string _targetPrefix;

    /// <summary>
    /// The prefix is joined to every custom target and also bounds Wipe and RenameKeys. Changing it
    /// orphans entries stored under the old prefix.
    /// </summary>
    public Keychain(string targetPrefix = "Evsatix:")
    {
        _targetPrefix = targetPrefix;
    }
        
    /// <summary>
    /// Stores user credentials in credential manager.
    /// Store as generic credentials of type CRED_TYPE_GENERIC.
    /// </summary>
    /// <param name="clientCredentials"></param>
    /// <param name="profileId"></param>
    public static void StoreCredentials(Credentials clientCredentials, string profileId)
    {
        var (username, password) = clientCredentials;
        
        // The target is the literal prefix with the profile id appended and no separator. An empty
        // profileId gives the shared "Evsatix:Credentials" entry.
        using var cred = new Credential
        {
            Type = CredentialType.Generic,
            PersistanceType = PersistanceType.LocalComputer,
            Username = username,
            Password = password,
            Target = "Evsatix:Credentials" + profileId,
        };
        
        cred.Save();
    }

    /// <summary>
    /// Get credential manager stored credentials. 
    /// </summary>
    /// <param name="profileId"></param>
    /// <returns></returns>
    public static Credentials GetCredentials(string profileId)
    {
        using Credential cred = new Credential();
        cred.Type = CredentialType.Generic;
        cred.PersistanceType = PersistanceType.LocalComputer;
        cred.Target = "Evsatix:Credentials" + profileId;

        // If nothing is stored, Username and Password stay null, which the checks below turn into
        // empty strings.
        cred.Load();

        var username = "";
        if (cred.Username != null)
        {
            username = cred.Username;
        }

        var password = "";
        if (cred.Password != null)
        {
            password = cred.Password;
        }

        return new Credentials(username, password);
    }

    /// <summary>
    /// Remove credentials
    /// </summary>
    /// <param name="profileId"></param>
    public static void RemoveCredentials(string profileId)
    {
        using Credential cred = new Credential();
        cred.Type = CredentialType.Generic;
        cred.PersistanceType = PersistanceType.LocalComputer;
        cred.Target = "Evsatix:Credentials" + profileId;

        cred.Load();
        // Load runs first so Delete acts on the entry stored under this target.
        cred.Delete();
    }
        
    /// <summary>
    /// Stores a certificate PIN in credential manager.
    /// Store as generic credentials of type CRED_TYPE_GENERIC.
    /// </summary>
    /// <param name="id"></param>
    /// <param name="data"></param>
    public static void StoreCertificatePin(string id, string data)
    {
        using var cred = new Credential
        {
            Type = CredentialType.Generic,
            PersistanceType = PersistanceType.LocalComputer,
            Username = CertificatePinName, 
            Password = data, 
            Target = "Evsatix:CertificatePin" + id,
        };

        cred.Save();
    }

    /// <summary>
    /// Get credential manager stored certificate PIN.
    /// Retrieved as generic credentials of type CRED_TYPE_GENERIC.
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public static string GetCertificatePin(string id)
    {
        using Credential cred = new Credential();
        cred.Type = CredentialType.Generic;
        cred.PersistanceType = PersistanceType.LocalComputer;
        cred.Target = "Evsatix:CertificatePin" + id;

        cred.Load();

        string pin = "";
        if (cred.Password != null)
        {
            pin = cred.Password;
        }

        return pin;
    }
        
    /// <summary>
    /// Remove certificate PIN.
    /// Removed from generic credentials of type CRED_TYPE_GENERIC.
    /// </summary>
    /// <param name="id"></param>
    public static void RemoveCertificatePin(string id)
    {
        using Credential cred = new Credential();
        cred.Type = CredentialType.Generic;
        cred.PersistanceType = PersistanceType.LocalComputer;
        cred.Target = "Evsatix:CertificatePin" + id;

        cred.Load();
        cred.Delete();
    }
    
    
    /// <summary>
    /// Stores onboarding value in windows credential store.
    /// Store as generic credentials of type CRED_TYPE_GENERIC.
    /// </summary>
    /// <param name="target"></param>
    /// <param name="value"></param>
    public void StoreCustomValue(string target, string value)
    {
        using var cred = new Credential
        {
            Type = CredentialType.Generic,
            PersistanceType = PersistanceType.LocalComputer,
            Password = value,
            Target = _targetPrefix + target,
        };

        cred.Save();
    }

    /// <summary>
    /// Retrieves onboarding value from windows credential store.
    /// Retrieve as generic credentials of type CRED_TYPE_GENERIC.
    /// </summary>
    /// <param name="target"></param>   
    /// <returns></returns>
    public string GetCustomValue(string target)
    {
        using var cred = new Credential
        {
            Type = CredentialType.Generic,
            PersistanceType = PersistanceType.LocalComputer,
            Target = _targetPrefix + target
        };
        cred.Load();

        // May be null when no entry exists under the target.
        return cred.Password;
    }

    /// <summary>
    /// Remove onboarding value in windows credential store.
    /// Removed from generic credentials of type CRED_TYPE_GENERIC.
    /// </summary>
    /// <param name="target"></param>
    public void RemoveCustomValue(string target)
    {
        using var cred = new Credential
        {
            Type = CredentialType.Generic,
            PersistanceType = PersistanceType.LocalComputer,
            Target = _targetPrefix + target,
        };
        cred.Load();
        cred.Delete();
    }

    /// <summary>
    /// Entries are matched on _targetPrefix + oldPrefix + wildcard. Replace swaps every occurrence
    /// of oldPrefix in the full target, including any inside _targetPrefix.
    /// </summary>
    public void RenameKeys(string oldPrefix, string newPrefix)
    {
        using var set = new CredentialSet($"{_targetPrefix}{oldPrefix}*");
        set.Load();

        foreach (var cred in set)
        {
            var newTarget = cred.Target.Replace(oldPrefix, newPrefix);
            Log.Info($"Renaming credential '${cred.Target}' to '${newTarget}'.");
            // The old entry is deleted before the target changes, so Save then creates a new entry
            // under newTarget. An exception between the two calls loses the entry.
            cred.Delete();
            cred.Target = newTarget;
            cred.Save();
        }
    }
    

    /// <summary>
    /// Removes *all* entries from the Credential store that begin with prefix target.
    /// </summary>
    public void Wipe()
    {
        using var set = new CredentialSet($"{_targetPrefix}*");
        set.Load();

        foreach (var cred in set)
        {
            cred.Delete();
        }
    }
}
