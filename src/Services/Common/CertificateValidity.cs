namespace DevCertManager.Services.Common;

/// <summary>Validity state of a certificate.</summary>
public enum CertificateValidity
{
    /// <summary>Valid and trusted.</summary>
    Valid,
    /// <summary>Past its end date.</summary>
    Expired,
    /// <summary>Before its start date.</summary>
    NotYetValid,
    /// <summary>Chains to a root that is not trusted.</summary>
    UntrustedRoot,
    /// <summary>The chain could not be built or is invalid.</summary>
    InvalidChain
}
