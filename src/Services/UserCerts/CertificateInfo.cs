/*
 * Builds an immutable display snapshot of an X509Certificate2. From reads names and dates directly
 * from the certificate and formats the algorithm, key usage and EKUs as text. It takes the
 * provider and export data from ReadKeyInfo, which opens the key through OpenCngKey, and passes
 * the optional root and extra collections to CertificateStatus.Evaluate for the validity.
 * IsCreatedByTool classifies the certificate by its subject OU and O values. When a key is absent,
 * non-CNG or unreadable, the key helpers return placeholder strings or false instead of throwing.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DevCertManager.Services.Common;

namespace DevCertManager.Services.UserCerts;

/// <summary>
/// Snapshot der Zertifikat-Eigenschaften für einen Listeneintrag.
/// </summary>
internal sealed record CertificateInfo
{
    public required string Thumbprint { get; init; }
    public required string CommonName { get; init; }
    public required string Subject { get; init; }
    public required string Issuer { get; init; }
    public required string FriendlyName { get; init; }
    public required string Algorithm { get; init; }
    public required string Provider { get; init; }
    public required string Exportable { get; init; }
    public string? KeyName { get; init; }
    public required DateTime NotBefore { get; init; }
    public required DateTime NotAfter { get; init; }
    public required CertificateValidity Validity { get; init; }
    public required bool IsDevCertificate { get; init; }
    public required bool HasPrivateKey { get; init; }
    public required bool CanExportPfx { get; init; }
    public required string KeyUsage { get; init; }
    public required string Ekus { get; init; }
    public string? Upn { get; init; }
    public string? Sid { get; init; }

    public static CertificateInfo From(
        X509Certificate2 certificate,
        X509Certificate2Collection? customRoots = null,
        X509Certificate2Collection? extraStore = null)
    {
        // The key is read once, and all four values come from the same tuple, so Provider,
        // Exportable, KeyName and CanExportPfx always describe the same key.
        var (provider, exportable, keyName, canExportPfx) = ReadKeyInfo(certificate);

        // Upn is stored as null rather than as an empty string when the subject has no UPN name.
        return new CertificateInfo
        {
            Thumbprint = certificate.Thumbprint,
            CommonName = certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false),
            Subject = certificate.Subject,
            Issuer = certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: true),
            FriendlyName = certificate.FriendlyName,
            Algorithm = DescribeAlgorithm(certificate),
            Provider = provider,
            Exportable = exportable,
            KeyName = keyName,
            NotBefore = certificate.NotBefore,
            NotAfter = certificate.NotAfter,
            Validity = CertificateStatus.Evaluate(certificate, customRoots, extraStore),
            IsDevCertificate = IsCreatedByTool(certificate),
            HasPrivateKey = certificate.HasPrivateKey,
            CanExportPfx = canExportPfx,
            KeyUsage = DescribeKeyUsage(certificate),
            Ekus = DescribeEkus(certificate),
            Upn = certificate.GetNameInfo(X509NameType.UpnName, forIssuer: false) is { Length: > 0 } u ? u : null,
            Sid = SidExtension.TryRead(certificate),
        };
    }

    // Klartext statt der KSP-internen Provider-Namen.
#pragma warning disable CA1310
    private static (string Provider, string Exportable, string? KeyName, bool CanExportPfx) ReadKeyInfo(X509Certificate2 certificate)
    {
        // Without a private key, every key column shows "-" and PFX export is off, and no key is
        // opened.
        if (!certificate.HasPrivateKey)
            return ("-", "-", null, CanExportPfx: false);

        // The CngKey is disposed when this method returns, so callers get only the strings and the
        // flag read from it.
        using var key = OpenCngKey(certificate);
        // Null here covers keys that are neither RSACng nor ECDsaCng, and keys that failed to
        // open; "?" marks the export policy as unknown.
        if (key is null) return ("(not CNG)", "?", null, CanExportPfx: false);

        // Only plaintext export counts, so a key that allows other export but not
        // AllowPlaintextExport shows "No" and cannot be exported as PFX.
        var allowsExport = key.ExportPolicy.HasFlag(CngExportPolicies.AllowPlaintextExport);
        // The two known provider names map to short labels, any other name passes through
        // unchanged, and a missing provider shows "?".
        var provider = key.Provider?.Provider switch
        {
            "Microsoft Software Key Storage Provider" => "Software KSP",
            "Microsoft Platform Crypto Provider" => "TPM",
            var other => other ?? "?",
        };
        return (provider, allowsExport ? "Yes" : "No", key.KeyName, allowsExport);
    }
#pragma warning restore CA1310

    // RSA und ECDSA mit Schlüsselgröße; alles andere über den OID-Namen.
#pragma warning disable CA1416
    private static string DescribeAlgorithm(X509Certificate2 certificate)
    {
        // RSA is tried first, then ECDSA, and each key object is disposed at the end of its scope;
        // a 2048-bit RSA key gives "RSA 2048", and a 256-bit ECDSA key gives "ECDSA P-256".
        using var rsa = certificate.GetRSAPublicKey();
        if (rsa is not null) return $"RSA {rsa.KeySize}";

        using var ecdsa = certificate.GetECDsaPublicKey();
        if (ecdsa is not null) return $"ECDSA P-{ecdsa.KeySize}";

        // Any other key type falls back to the OID friendly name, then to the dotted OID value,
        // then to "?".
        return certificate.PublicKey.Oid.FriendlyName ?? certificate.PublicKey.Oid.Value ?? "?";
    }

    /// <summary>
    /// Liest die KeyUsage-Bits des Zertifikats aus; ohne Erweiterung "(any)".
    /// </summary>
    private static string DescribeKeyUsage(X509Certificate2 certificate)
        => certificate.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault()?.KeyUsages.ToString()
            ?? "(any)";

    /// <summary>
    /// Liest alle Extended-Key-Usage-OIDs aus: Klartext für bekannte OIDs, sonst Friendly-Name oder OID.
    /// </summary>
    private static string DescribeEkus(X509Certificate2 certificate)
    {
        // Only the first EKU extension is read, and any further ones are ignored.
        var eku =
            certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();

        // A missing extension yields "(any)"; otherwise each OID becomes a label and the labels
        // are joined with ", ", so client auth plus secure email gives "Client Auth, Secure
        // Email".
        return eku is null
            ? "(any)"
            : string.Join(", ", eku.EnhancedKeyUsages.Cast<Oid>().Select(oid => oid.Value switch
              {
                  CertificateNames.DocumentSigningOid => "Document Signing",
                  CertificateNames.SecureEmailOid => "Secure Email",
                  CertificateNames.ClientAuthenticationOid => "Client Auth",
                  _ => oid.FriendlyName ?? oid.Value,
              }));
    }

    /// <summary>
    /// Returns the CngKey behind an RSA or ECDSA private key, or null when there is no key, another
    /// key type, or a CryptographicException; ReadKeyInfo disposes the result with using.
    /// </summary>
    public static CngKey? OpenCngKey(X509Certificate2 certificate)
    {
        if (!certificate.HasPrivateKey) return null;

        // Nicht blind RSA-Cast: Zertifikate mit anderen Schlüsseltypen
        // dürfen die UI nicht wegwerfen.
        try
        {
            // A non-CNG RSA key falls through to the ECDSA check, which also gives null for an RSA
            // certificate.
            return certificate.GetRSAPrivateKey() is RSACng rsa ? rsa.Key
                : certificate.GetECDsaPrivateKey() is ECDsaCng ecdsa ? ecdsa.Key
                : null;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
#pragma warning restore CA1416

    /// <summary>
    /// Das Tool legt genau diese Subject-Eigenschaften (OU und O) an — alles andere ist nicht unseres.
    /// </summary>
    public static bool IsCreatedByTool(X509Certificate2 certificate)
    {
        // A subject that cannot be parsed counts as not created by the tool.
        try
        {
            bool seenUser = false, seenOrg = false;
            foreach (var rdn in certificate.SubjectName.EnumerateRelativeDistinguishedNames(reversed: true))
            {
                // Mehrwertige RDNs überspringen statt dafür zu werfen.
                if (!rdn.HasMultipleElements)
                    switch (rdn.GetSingleElementType().Value)
                    {
                        case "2.5.4.11": seenUser |= rdn.GetSingleElementValue() == CertificateNames.UserOrganizationalUnit; break;
                        case "2.5.4.10": seenOrg |= rdn.GetSingleElementValue() == CertificateNames.Organization; break;
                    }
            }

            // Order and extra RDNs do not matter, but both attributes must match: a subject with
            // the tool's OU but no matching O returns false.
            return seenUser && seenOrg;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }
}
