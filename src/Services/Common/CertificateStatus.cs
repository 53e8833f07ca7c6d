using System.Security.Cryptography.X509Certificates;

namespace DevCertManager.Services.Common;

internal static class CertificateStatus
{
    /// <summary>
    /// Classifies a certificate without throwing.
    /// </summary>
    /// <param name="certificate">The certificate to classify.</param>
    /// <param name="customRoots">Roots to trust instead of the machine's.</param>
    /// <param name="extraStore">Certificates available for chain building beyond the machine
    /// stores.</param>
    public static CertificateValidity Evaluate(
        X509Certificate2 certificate,
        X509Certificate2Collection? customRoots = null,
        X509Certificate2Collection? extraStore = null,
        DateTime? at = null)
    {
        // The date checks run in local time, matching the local times that NotBefore and NotAfter
        // report.
        var moment = at ?? DateTime.Now;
        // Dates first, so an out-of-date certificate is reported as such and not as a chain error.
        if (certificate.NotAfter < moment)
        {
            return CertificateValidity.Expired;
        }
        if (certificate.NotBefore > moment)
        {
            return CertificateValidity.NotYetValid;
        }
        using var chain = new X509Chain();
        // Revocation is not checked, since the DEV CAs publish no revocation data.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.VerificationTime = moment;
        if (customRoots is not null)
        {
            // With custom roots, only those roots anchor the chain and the machine trust store is
            // ignored.
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.AddRange(customRoots);
        }
        if (extraStore is not null)
        {
            chain.ChainPolicy.ExtraStore.AddRange(extraStore);
        }
        if (chain.Build(certificate))
        {
            return CertificateValidity.Valid;
        }
        // All status flags across the chain are combined, so a problem on any element counts.
        var flags = chain.ChainStatus.Aggregate(
            X509ChainStatusFlags.NoError, (current, status) => current | status.Status);
        if (flags.HasFlag(X509ChainStatusFlags.NotTimeValid))
        {
            return CertificateValidity.Expired;
        }
        // A chain that stops short of a root is reported like an untrusted root, not as a broken
        // chain.
        return flags.HasFlag(X509ChainStatusFlags.UntrustedRoot)
            || flags.HasFlag(X509ChainStatusFlags.PartialChain)
            ? CertificateValidity.UntrustedRoot
            : CertificateValidity.InvalidChain;
    }
}
