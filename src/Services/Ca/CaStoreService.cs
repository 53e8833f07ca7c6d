using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using DevCertManager.Services.Common;

namespace DevCertManager.Services.Ca;

/// <summary>
/// Snapshot of CA installation state: the expected identity, whether it is installed,
/// and which OTHER same-subject certificates are also present (foreign duplicates).
/// </summary>
internal sealed record CaStatus(
    CaKind Kind,
    X509Certificate2 Expected,
    bool IsInstalled,
    IReadOnlyList<string> ForeignThumbprints,
    string StoreDisplayName);

/// <summary>
/// Installs / removes / inspects the DEV CA certificates in the Windows trust stores
/// (CurrentUser scope by default).
/// </summary>
internal sealed class CaStoreService
{
    private readonly DevCertificateAuthority _authority;
    private readonly StoreLocation _location;
    private readonly string _rootStoreName;
    private readonly string _issuingStoreName;

    public CaStoreService(
        DevCertificateAuthority authority,
        StoreLocation location,
        string rootStoreName,
        string issuingStoreName)
    {
        _authority = authority;
        _location = location;
        _rootStoreName = rootStoreName;
        _issuingStoreName = issuingStoreName;
    }

    public CaStoreService(DevCertificateAuthority authority)
        : this(authority, StoreLocation.CurrentUser, "Root", "CA")
    {
    }

    /// <summary>Current installation state for one CA kind.</summary>
    public CaStatus GetStatus(CaKind kind)
    {
        var expected = Expected(kind);
        var commonName = CommonName(kind);

        // Every certificate in the store collection is disposed in the loop, so none of them may
        // escape it.
        using var store = Open(kind, OpenFlags.ReadOnly);
        var installed = false;
        var foreign = new List<string>();

        foreach (var cert in store.Certificates)
        {
            using (cert)
            {
                // Thumbprints can differ in letter case between sources, hence the
                // case-insensitive compare.
                if (string.Equals(cert.Thumbprint, expected.Thumbprint, StringComparison.OrdinalIgnoreCase))
                {
                    installed = true;
                    continue;
                }

                // Same common name but a different thumbprint counts as foreign, such as copies
                // left over from an earlier generated CA.
                if (string.Equals(
                        cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false),
                        commonName,
                        StringComparison.Ordinal))
                {
                    foreign.Add(cert.Thumbprint);
                }
            }
        }

        return new CaStatus(kind, expected, installed, foreign, StoreDisplayName(kind));
    }

    /// <summary>Adds the expected CA cert to its trust store. Returns true when it was added.</summary>
    public bool Install(CaKind kind)
    {
        // Checking first makes Install idempotent; a second call returns false without touching
        // the store.
        if (GetStatus(kind).IsInstalled)
        {
            return false;
        }

        // Only a public copy is added, so the private key never goes into the trust store.
        using (var publicCert = kind == CaKind.Root ? _authority.RootPublic() : _authority.IssuingPublic())
        using (var store = Open(kind, OpenFlags.ReadWrite))
        {
            store.Add(publicCert);
            return true;
        }
    }

    /// <summary>Removes the expected CA cert. Returns true when it was present and removed.</summary>
    public bool Remove(CaKind kind)
        => RemoveByThumbprints(kind, new[] { Expected(kind).Thumbprint }) > 0;

    /// <summary>Removes every same-named DEV CA cert except the expected one. Returns the count removed.</summary>
    public int RemoveForeign(CaKind kind)
        => RemoveByThumbprints(kind, GetStatus(kind).ForeignThumbprints);

    /// <summary>Human-readable store target, e.g. <c>CurrentUser\Root</c>.</summary>
    public string StoreDisplayName(CaKind kind)
        => $"{_location}\\{StoreNameOf(kind)}";

    private int RemoveByThumbprints(CaKind kind, IReadOnlyCollection<string> thumbprints)
    {
        // Skips opening the store for writing when there is nothing to remove.
        if (thumbprints.Count == 0)
        {
            return 0;
        }

        using var store = Open(kind, OpenFlags.ReadWrite);
        var removed = 0;

        foreach (var thumbprint in thumbprints)
        {
            var all = store.Certificates;
            // validOnly false also finds expired or untrusted copies, which are exactly the strays
            // being removed.
            var matches = all.Find(X509FindType.FindByThumbprint, thumbprint, validOnly: false);
            // Certificates copies the whole store on each read and Find returns copies of its own,
            // so the full copy is released at once.
            foreach (var cert in all)
            {
                cert.Dispose();
            }

            foreach (var cert in matches)
            {
                using (cert)
                {
                    store.Remove(cert);
                    // Counts every match, so one thumbprint present twice adds two to the result.
                    removed++;
                }
            }
        }

        return removed;
    }

    private X509Store Open(CaKind kind, OpenFlags flags)
    {
        // The caller owns the returned store and must dispose it.
        var store = new X509Store(StoreNameOf(kind), _location);
        store.Open(flags);
        return store;
    }

    private string StoreNameOf(CaKind kind) => kind == CaKind.Root ? _rootStoreName : _issuingStoreName;

    /// <summary>
    /// These are the loaded authority's instances; callers must not dispose them.
    /// </summary>
    private X509Certificate2 Expected(CaKind kind) => kind == CaKind.Root ? _authority.Root : _authority.Issuing;

    /// <summary>
    /// Must match the CN in CertificateNames subjects, otherwise no duplicates are ever reported.
    /// </summary>
    private static string CommonName(CaKind kind) =>
        kind == CaKind.Root ? CertificateNames.RootCommonName : CertificateNames.IssuingCommonName;
}
