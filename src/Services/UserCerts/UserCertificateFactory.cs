using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DevCertManager.Services.Ca;
using DevCertManager.Services.Common;

namespace DevCertManager.Services.UserCerts;

/// <summary>
/// Builds the DEV user certificates, self-signed or issued by the DEV issuing CA.
/// </summary>
internal sealed class UserCertificateFactory
{
    private readonly DevCertificateAuthority _authority;
    private readonly CurrentUserInfo _user;
    public const string KeyNamePrefix = "DevCertManager-";

    public UserCertificateFactory(DevCertificateAuthority authority, CurrentUserInfo user)
    {
        _authority = authority;
        _user = user;
    }

    /// <summary>
    /// Signs a request once and hands the result back as a certificate, its persisted key
    /// still attached.
    /// </summary>
    /// <param name="options">What makes the certificate.</param>
    /// <param name="index">Drops into the name whenever the batch holds more than one.</param>
    /// <param name="now">The moment the validity is counted from; defaults to now.</param>
    /// <exception cref="NotSupportedException">The key is neither RSA nor ECDsa.</exception>
    public X509Certificate2 Create(CertificateOptions options, int index, DateTime? now = null)
    {
        // Validity is derived before the key exists, so a bad custom range throws without leaving
        // a persisted key behind.
        var (notBefore, notAfter) = GetValidity(options, now ?? DateTime.Now);
        // The key is persisted under a generated name; only the catch below deletes it, so any
        // failure after this line must reach that catch.
        using var key = CreateKey(options);
        try
        {
            using var algorithm = WrapKey(key);
            var request = CreateRequest(options, index, algorithm);

            X509Certificate2 certificate;
            if (options.Issuer == IssuerOption.SelfSigned)
            {
                certificate = request.CreateSelfSigned(notBefore, notAfter);
            }
            else
            {
                // The authority key identifier ties this certificate to the issuing CA's subject
                // key identifier, so chain building can pick the right issuer.
                request.CertificateExtensions.Add(
                    X509AuthorityKeyIdentifierExtension.CreateFromCertificate(_authority.Issuing, true, false));

                (notBefore, notAfter) = Clamp(notBefore, notAfter, _authority.Issuing);
                // The issuing CA is signed with RSA only; an ECDsa issuing key would fail here
                // even though user keys may be ECDsa.
                using var issuerKey = _authority.Issuing.GetRSAPrivateKey()
                    ?? throw new InvalidOperationException("The DEV issuing CA has no RSA private key.");
                var generator = X509SignatureGenerator.CreateForRSA(issuerKey, RSASignaturePadding.Pkcs1);
                // The signed certificate carries no private key; it is disposed once copied, and
                // the copy below is what links it to the persisted key.
                using var signed = request.Create(
                    _authority.Issuing.SubjectName, generator, notBefore, notAfter, SerialNumbers.Create());
                certificate = algorithm switch
                {
                    RSA rsa => signed.CopyWithPrivateKey(rsa),
                    ECDsa ecdsa => signed.CopyWithPrivateKey(ecdsa),
                    _ => throw new NotSupportedException(),
                };
            }
            // The friendly name prefix is what marks a certificate as made by this tool when
            // listing and deleting.
            certificate.FriendlyName = CertificateNames.FriendlyNamePrefix + CommonName(options, index);
            return certificate;
        }
        catch
        {
            // A key that never made it into a certificate would otherwise stay in the provider.
            key.Delete();
            // Rethrow keeps the original exception after the key cleanup.
            throw;
        }
    }

    /// <summary>
    /// The subject name of number <paramref name="index"/> — the index only once the batch holds
    /// more than one, so a single certificate keeps the plain name.
    /// </summary>
    /// <returns>The subject name of the certificate.</returns>
    public static string CommonName(CertificateOptions options, int index) =>
        options.Count <= 1 ? options.Name : $"{options.Name} #{index:D2}";

    /// <summary>
    /// The preset's validity, always counted in whole days, so the clock time does not creep into
    /// the validity period.
    /// </summary>
    public static (DateTimeOffset NotBefore, DateTimeOffset NotAfter) GetValidity(
        CertificateOptions options, DateTime now)
    {
        // Only the date part is kept, so certificates made on the same day share identical bounds,
        // e.g. 14:37 on the 10th becomes midnight of the 10th.
        var today = new DateTimeOffset(now.Date);
        return options.Validity switch
        {
            ValidityOption.Expired => (today.AddYears(-1).AddDays(-1), today.AddDays(-1)),
            ValidityOption.NotYetValid => (today.AddDays(30), today.AddDays(30).AddYears(2)),
            ValidityOption.Custom => PickCustomValidity(),
            _ => (today.AddDays(-1), today.AddYears(2)),
        };

        (DateTimeOffset NotBefore, DateTimeOffset NotAfter) PickCustomValidity()
        {
            // Custom dates are taken as given, with no check that the end lies after the start;
            // for an issued certificate Clamp catches a reversed range.
            if (options.CustomNotBefore is not { } before)
            {
                throw new ArgumentException("Custom validity needs a start date.");
            }
            if (options.CustomNotAfter is not { } after)
            {
                throw new ArgumentException("Custom validity needs an end date.");
            }
            return (new DateTimeOffset(before), new DateTimeOffset(after));
        }
    }

    /// <summary>
    /// The request with its subject, basic constraints, key usage, the EKU, a key identifier, and
    /// the optional UPN and SID extensions.
    /// </summary>
    private CertificateRequest CreateRequest(
        CertificateOptions options, int index, AsymmetricAlgorithm algorithm)
    {
        var dnBuilder = new X500DistinguishedNameBuilder();
        dnBuilder.AddOrganizationName(CertificateNames.Organization);
        dnBuilder.AddOrganizationalUnitName(CertificateNames.UserOrganizationalUnit);
        dnBuilder.AddCommonName(CommonName(options, index));
        var dn = dnBuilder.Build();

        // P-384 (key size 384) signs with SHA-384, P-256 with SHA-256; RSA always uses SHA-256.
        CertificateRequest request = algorithm switch
        {
            RSA rsa => new(dn, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1),
            ECDsa ecdsa => new(dn, ecdsa,
                ecdsa.KeySize > 256 ? HashAlgorithmName.SHA384 : HashAlgorithmName.SHA256),
            _ => throw new NotSupportedException(),
        };
        // An end-entity certificate: not a CA, no path length constraint.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(options.KeyUsage switch
        {
            KeyUsageOption.DigitalSignature => X509KeyUsageFlags.DigitalSignature,
            KeyUsageOption.KeyEnciphermentOnly => X509KeyUsageFlags.KeyEncipherment,
            _ => X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation,
        }, true));
        // Any other option yields no EKU extension at all, leaving the certificate unrestricted by
        // purpose.
        string[] eku = options.Eku switch
        {
            EkuOption.DocumentSigningAndSecureEmail =>
                [CertificateNames.DocumentSigningOid, CertificateNames.SecureEmailOid],
            EkuOption.DocumentSigning => [CertificateNames.DocumentSigningOid],
            EkuOption.SecureEmail => [CertificateNames.SecureEmailOid],
            EkuOption.ClientAuthenticationOnly => [CertificateNames.ClientAuthenticationOid],
            _ => [],
        };
        if (eku.Length > 0)
        {
            var oids = new OidCollection();
            foreach (var oid in eku)
            {
                oids.Add(new Oid(oid));
            }
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(oids, false));
        }
        request.CertificateExtensions.Add(
            new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        // A missing or blank UPN silently drops the SAN even when requested.
        if (options.IncludeUpn && !string.IsNullOrWhiteSpace(_user.UserPrincipalName))
        {
            var san = new SubjectAlternativeNameBuilder();
            san.AddUserPrincipalName(_user.UserPrincipalName);
            request.CertificateExtensions.Add(san.Build(false));
        }
        if (options.IncludeSid && _user.Sid is not null)
        {
            request.CertificateExtensions.Add(SidExtension.Create(_user.Sid));
        }
        return request;
    }

    /// <summary>
    /// A persisted, named key, created explicitly so the provider and the export policy land in
    /// the key itself.
    /// </summary>
    private static CngKey CreateKey(CertificateOptions options)
    {
        // Platform-crypto keys are never exportable, whatever the Exportable option says.
        var tpm = options.KeyProvider == KeyProviderOption.Tpm;
        var parameters = new CngKeyCreationParameters
        {
            Provider = tpm
                ? CngProvider.MicrosoftPlatformCryptoProvider
                : CngProvider.MicrosoftSoftwareKeyStorageProvider,
            ExportPolicy = options.Exportable && !tpm
                ? CngExportPolicies.AllowExport | CngExportPolicies.AllowPlaintextExport
                : CngExportPolicies.None,
            KeyUsage = CngKeyUsages.AllUsages,
            KeyCreationOptions = CngKeyCreationOptions.None,
        };
        var (algorithm, length) = options.KeyAlgorithm switch
        {
            KeyAlgorithmOption.EcdsaP256 => (CngAlgorithm.ECDsaP256, (int?)null),
            KeyAlgorithmOption.EcdsaP384 => (CngAlgorithm.ECDsaP384, (int?)null),
            _ => (CngAlgorithm.Rsa, options.KeyAlgorithm switch
            {
                KeyAlgorithmOption.Rsa3072 => 3072,
                KeyAlgorithmOption.Rsa4096 => 4096,
                _ => 2048,
            }),
        };
        // Only RSA gets an explicit length; the ECDsa curves fix their own size.
        if (length is { } bits)
        {
            parameters.Parameters.Add(
                new CngProperty("Length", BitConverter.GetBytes(bits), CngPropertyOptions.None));
        }
        // The prefix lets tool-made keys be recognised by name; the GUID keeps each name unique.
        var name = KeyNamePrefix + Guid.NewGuid().ToString("N");
        return CngKey.Create(algorithm, name, parameters);
    }

    /// <summary>
    /// Wraps a CNG key in the matching .NET algorithm; the caller disposes it and the key.
    /// </summary>
    private static AsymmetricAlgorithm WrapKey(CngKey key) =>
        key.AlgorithmGroup == CngAlgorithmGroup.Rsa
            ? new RSACng(key)
            : new ECDsaCng(key);

    /// <summary>
    /// A certificate must not reach beyond the validity of its signer.
    /// </summary>
    private static (DateTimeOffset NotBefore, DateTimeOffset NotAfter) Clamp(
        DateTimeOffset notBefore, DateTimeOffset notAfter, X509Certificate2 issuer)
    {
        var issuerStart = new DateTimeOffset(issuer.NotBefore);
        var issuerEnd = new DateTimeOffset(issuer.NotAfter);
        if (notBefore < issuerStart)
        {
            notBefore = issuerStart;
        }
        if (notAfter > issuerEnd)
        {
            notAfter = issuerEnd;
        }
        // A period that, after clamping, ends at or before its start lies wholly outside the CA's
        // validity and is refused.
        return notAfter > notBefore
            ? (notBefore, notAfter)
            : throw new ArgumentException(
                "The validity period lies outside the validity of the DEV issuing CA.");
    }
}
