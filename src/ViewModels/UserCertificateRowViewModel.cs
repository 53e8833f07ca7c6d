using DevCertManager.Services.UserCerts;

namespace DevCertManager.ViewModels;

/// <summary>
/// One row of the certificate grid; the columns bind to the snapshot in <see cref="Info"/>.
/// </summary>
internal sealed class UserCertificateRowViewModel(CertificateInfo info)
{
    /// <summary>The certificate snapshot shown by the row.</summary>
    public CertificateInfo Info { get; } = info;

    public string Thumbprint => Info.Thumbprint;

    public string CommonName => Info.CommonName;

    public bool IsDevCertificate => Info.IsDevCertificate;
}
