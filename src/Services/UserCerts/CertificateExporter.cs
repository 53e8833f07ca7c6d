using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DevCertManager.Services.Ca;

namespace DevCertManager.Services.UserCerts;

/// <summary>
/// Writes user certificates to files: the public certificate as .cer, or the certificate with its
/// private key and the DEV CA chain as .pfx.
/// </summary>
internal sealed class CertificateExporter(DevCertificateAuthority authority)
{
    /// <summary>Password of every exported PFX (DEV only).</summary>
    public const string PfxPassword = "dev";

    /// <summary>Writes the DER-encoded certificate, without any private key.</summary>
    public static void ExportCer(X509Certificate2 certificate, string path)
        => File.WriteAllBytes(path, certificate.Export(X509ContentType.Cert));

    /// <summary>
    /// Writes the certificate with its private key, plus public copies of the issuing and root CA,
    /// so the CA keys never leave the program.
    /// </summary>
    public void ExportPfx(X509Certificate2 certificate, string path)
    {
        using var issuing = authority.IssuingPublic();
        using var root = authority.RootPublic();
        var collection = new X509Certificate2Collection { certificate, issuing, root };
        File.WriteAllBytes(path, collection.ExportPkcs12(Pkcs12ExportPbeParameters.Pbes2Aes256Sha256, PfxPassword));
    }
}
