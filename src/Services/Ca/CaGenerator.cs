using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DevCertManager.Services.Common;

namespace DevCertManager.Services.Ca;

/// <summary>
/// Build-time generator: creates the NormeRex-private DEV CA pair (root + issuing) as
/// two PFX files. Used one time (by the "--generate-ca" console action) to produce the
/// canonical identity that gets committed under Assets/Ca and embedded as resources. It is
/// NOT part of the normal runtime flow — the runtime only ever loads the committed identity
/// (see DevCertificateAuthority.LoadEmbedded).
///
/// The root + issuing form a DIRECT two-level chain (root -> issuing).
/// </summary>
internal static class CaGenerator
{
    /// <summary>
    /// Fixed dates make each generation produce the same validity window; the issuing CA ends five
    /// years before the root so it never outlives its signer.
    /// </summary>
    private static readonly DateTimeOffset RootNotBefore = new(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private static readonly DateTimeOffset RootNotAfter = new(2050, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private static readonly DateTimeOffset IssuingNotBefore = new(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private static readonly DateTimeOffset IssuingNotAfter = new(2045, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>Generates a fresh PFX pair and writes the two canonical files into <paramref name="directory"/>.</summary>
    public static IReadOnlyList<string> GenerateFiles(string directory)
    {
        Directory.CreateDirectory(directory);
        var (rootPfx, issuingPfx) = Generate();
        var rootPath = Path.Combine(directory, DevCertificateAuthority.RootResourceFile);
        var issuingPath = Path.Combine(directory, DevCertificateAuthority.IssuingResourceFile);
        File.WriteAllBytes(rootPath, rootPfx);
        File.WriteAllBytes(issuingPath, issuingPfx);
        return new[] { rootPath, issuingPath };
    }

    /// <summary>Build self-signed DEV ROOT CA and issue the DEV ISSUING CA signed by it.</summary>
    /// <returns>The exported PFX bytes of the root and issuing CA certificates (with their private keys).</returns>
    public static (byte[] RootPfx, byte[] IssuingPfx) Generate()
    {
        // Both keys are fresh on every run, so regenerating replaces the whole identity and any
        // already-installed copies stop matching by thumbprint.
        using var rootKey = RSA.Create(4096);
        var rootRequest = new CertificateRequest(
            CertificateNames.RootSubject,
            rootKey,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        // Path length 1 lets the root sign one CA level below it, namely the issuing CA.
        rootRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(
            certificateAuthority: true, hasPathLengthConstraint: true, pathLengthConstraint: 1, critical: true));
        rootRequest.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, critical: true));
        // Kept in a variable because the issuing CA's authority key identifier is derived from it
        // further down.
        var rootSki = new X509SubjectKeyIdentifierExtension(rootRequest.PublicKey, critical: false);
        rootRequest.CertificateExtensions.Add(rootSki);

        using var rootCert = rootRequest.CreateSelfSigned(RootNotBefore, RootNotAfter);

        // ---- Issuing CA, signed DIRECTLY by the root (two-level) ----
        using var issuingKey = RSA.Create(3072);
        var issuingRequest = new CertificateRequest(
            CertificateNames.IssuingSubject,
            issuingKey,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        // Path length 0 allows the issuing CA to sign only end-entity certificates, not further
        // CAs.
        issuingRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(
            certificateAuthority: true, hasPathLengthConstraint: true, pathLengthConstraint: 0, critical: true));
        issuingRequest.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, critical: true));
        issuingRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(issuingRequest.PublicKey, critical: false));
        // Links the issuing CA to the root's key so chain building can match them.
        issuingRequest.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromSubjectKeyIdentifier(rootSki));

        // Create returns a certificate without the private key; CopyWithPrivateKey below attaches
        // it so the PFX can carry it.
        using var issuingPublic = issuingRequest.Create(
            rootCert,                       // signed BY the root CA directly
            IssuingNotBefore,
            IssuingNotAfter,
            SerialNumbers.Create());

        using var issuingCert = issuingPublic.CopyWithPrivateKey(issuingKey);

        // Both PFX files use the same fixed password that Load expects; changing one side alone
        // makes loading fail.
        var rootPfx = rootCert.ExportPkcs12(Pkcs12ExportPbeParameters.Pbes2Aes256Sha256, DevCertificateAuthority.PfxPassword);
        var issuingPfx = issuingCert.ExportPkcs12(Pkcs12ExportPbeParameters.Pbes2Aes256Sha256, DevCertificateAuthority.PfxPassword);
        return (rootPfx, issuingPfx);
    }
}
