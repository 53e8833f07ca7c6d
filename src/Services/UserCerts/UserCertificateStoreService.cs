using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DevCertManager.Services.UserCerts;

/// <summary>
/// Finds the DEV user certificates in the Personal store and deletes them, certificate and key.
/// </summary>
internal sealed class UserCertificateStoreService(StoreLocation location, string storeName)
{
    public UserCertificateStoreService()
        : this(StoreLocation.CurrentUser, "My")
    {
    }

    public string StoreDisplayName => $"{location}\\{storeName}";

    /// <summary>
    /// The certificates in the store — all of them, or only those this tool created.
    /// </summary>
    /// <returns>The certificates, each to be disposed by the caller.</returns>
    public List<X509Certificate2> List(bool includeAll)
    {
        // The store is opened per call, so each operation sees the current contents.
        using var store = new X509Store(storeName, location);
        // "OpenExistingOnly" instead of creating — a missing store simply yields no certificates.
        try
        {
            store.Open(OpenFlags.OpenExistingOnly);
        }
        catch (CryptographicException)
        {
            return [];
        }
        var result = new List<X509Certificate2>();
        foreach (var certificate in store.Certificates)
        {
            if (includeAll || CertificateInfo.IsCreatedByTool(certificate))
            {
                result.Add(certificate);
            }
            else
            {
                // Certificates not returned are disposed here, so the caller owns exactly the list
                // it receives.
                certificate.Dispose();
            }
        }
        return result;
    }

    public void Add(X509Certificate2 certificate)
    {
        using var store = new X509Store(storeName, location);
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificate);
    }

    /// <summary>
    /// Removes the certificate and, when it owns one, its CNG key.
    /// </summary>
    /// <returns>False, when no certificate carries the thumbprint.</returns>
    /// <exception cref="InvalidOperationException">Refuses a certificate that is not ours.</exception>
    public bool Delete(string thumbprint)
    {
        using var store = new X509Store(storeName, location);
        // OpenExistingOnly makes a missing store throw instead of being created just to delete
        // from it.
        store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
        var all = store.Certificates;
        var found = all.Find(X509FindType.FindByThumbprint, thumbprint, false);
        // Certificates copies the whole store on each read and Find returns copies of its own, so
        // the full copy is released at once.
        foreach (var certificate in all)
        {
            certificate.Dispose();
        }
        if (found.Count == 0)
        {
            return false;
        }
        // The find also returns an empty result if the thumbprint text does not match, which
        // reports as not found.
        foreach (var certificate in found)
        {
            using var _ = certificate;
            // The ownership check runs before anything is removed, but a refusal on a later match
            // leaves earlier matches already deleted.
            if (!CertificateInfo.IsCreatedByTool(certificate))
            {
                // Never delete a certificate this tool did not create.
                throw new InvalidOperationException(
                    $"Certificate {certificate.Subject} was not created by DevCertManager and is not deleted.");
            }
            // The key is opened before the certificate is removed, since afterwards the
            // certificate is the only way to locate it.
            using var key = CertificateInfo.OpenCngKey(certificate);
            store.Remove(certificate);
            key?.Delete();
        }
        return true;
    }

    public static bool KeyExists(string keyName, CngProvider provider) =>
        CngKey.Exists(keyName, provider);
}
