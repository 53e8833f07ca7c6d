using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace DevCertManager.Services.Ca;

/// <summary>
/// The canonical NormeRex DEV CA identity: the ROOT and ISSUING certificates (with
/// private keys) committed as files under <c>Assets/Ca/</c> and embedded as assembly
/// resources. Every user certificate is signed by the SAME issuing CA loaded here, so they
/// all chain to one root and the dev machine trusts them with a single install.
///
/// Files: <c>dev-root-ca.pfx</c>, <c>dev-issuing-ca.pfx</c>.
/// Regenerate with <c>DevCertManager.exe --generate-ca &lt;dir&gt;</c> (see <see cref="CaGenerator"/>).
/// </summary>
internal sealed class DevCertificateAuthority : IDisposable
{
    /// <summary>Embedded-file name of the root CA PFX.</summary>
    public const string RootResourceFile = "dev-root-ca.pfx";

    /// <summary>Embedded-file name of the issuing CA PFX.</summary>
    public const string IssuingResourceFile = "dev-issuing-ca.pfx";

    /// <summary>Constant, well-known PFX password (DEV CA only; not for production).</summary>
    public const string PfxPassword = "NormeRex-DEV-CA";

    // Default resource-name prefix (RootNamespace.<folder-path>.<file>).
    private const string ResourcePrefix = "DevCertManager.Ca.";

    /// <summary>
    /// Takes ownership of both certificates; Dispose releases them.
    /// </summary>
    private DevCertificateAuthority(X509Certificate2 root, X509Certificate2 issuing)
    {
        Root = root;
        Issuing = issuing;
    }

    /// <summary>The ROOT CA (holds its private key). Used to build the export chain.</summary>
    public X509Certificate2 Root { get; }

    /// <summary>The ISSUING CA (holds its private key) that signs every user certificate.</summary>
    public X509Certificate2 Issuing { get; }

    /// <summary>Loads the committed CA identity from the embedded resources.</summary>
    /// <exception cref="InvalidOperationException">A resource is missing (build not regenerated).</exception>
    public static DevCertificateAuthority LoadEmbedded()
    {
        var assembly = typeof(DevCertificateAuthority).Assembly;
        // Copied into a byte array because Load takes bytes, not a stream.
        byte[] ReadResource(string fileName)
        {
            // The name is the prefix plus file name; renaming the files or the namespace without
            // updating ResourcePrefix triggers this exception.
            using var stream = assembly.GetManifestResourceStream(ResourcePrefix + fileName)
                ?? throw new InvalidOperationException(
                    $"Embedded CA resource '{fileName}' is missing. Run 'DevCertManager.exe --generate-ca " +
                    $"src\\DevCertManager\\Assets\\Ca' once and rebuild.");
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        }

        return Load(ReadResource(RootResourceFile), ReadResource(IssuingResourceFile));
    }

    /// <summary>
    /// Loads a CA identity from the two PFX byte arrays (with private keys).
    /// <see cref="X509KeyStorageFlags.EphemeralKeySet"/> keeps key material out of the user key container.
    /// </summary>
    public static DevCertificateAuthority Load(byte[] rootPfx, byte[] issuingPfx)
    {
        // EphemeralKeySet keeps the private key in memory only, so every load leaves no persisted
        // key behind.
        var root = X509CertificateLoader.LoadPkcs12(
            rootPfx, PfxPassword, X509KeyStorageFlags.EphemeralKeySet);
        var issuing = X509CertificateLoader.LoadPkcs12(
            issuingPfx, PfxPassword, X509KeyStorageFlags.EphemeralKeySet);
        return new DevCertificateAuthority(root, issuing);
    }

    /// <summary>A fresh public-only copy of the ROOT CA (for installing into a store).</summary>
    public X509Certificate2 RootPublic() => X509CertificateLoader.LoadCertificate(Root.RawData);

    /// <summary>A fresh public-only copy of the ISSUING CA (for installing into a store).</summary>
    public X509Certificate2 IssuingPublic() => X509CertificateLoader.LoadCertificate(Issuing.RawData);

    /// <inheritdoc />
    public void Dispose()
    {
        Root.Dispose();
        Issuing.Dispose();
    }
}
