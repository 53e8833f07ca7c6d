namespace DevCertManager.Services.UserCerts;

/// <summary>Validity preset chosen in the create-certificate dialog.</summary>
public enum ValidityOption
{
    /// <summary>Valid today, expires in 2 years.</summary>
    Valid2Years,
    /// <summary>Already expired.</summary>
    Expired,
    /// <summary>Not yet valid.</summary>
    NotYetValid,
    /// <summary>User-specified start/end dates.</summary>
    Custom
}

/// <summary>Key algorithm chosen in the create-certificate dialog.</summary>
public enum KeyAlgorithmOption
{
    /// <summary>RSA 2048-bit.</summary>
    Rsa2048,
    /// <summary>RSA 3072-bit.</summary>
    Rsa3072,
    /// <summary>RSA 4096-bit.</summary>
    Rsa4096,
    /// <summary>ECDSA P-256.</summary>
    EcdsaP256,
    /// <summary>ECDSA P-384.</summary>
    EcdsaP384
}

/// <summary>Issuing CA chosen in the create-certificate dialog.</summary>
public enum IssuerOption
{
    /// <summary>Sign with the shared DEV issuing CA.</summary>
    DevIssuingCa,
    /// <summary>Self-signed (subject == issuer, its own private key).</summary>
    SelfSigned
}

/// <summary>Extended key usage chosen in the create-certificate dialog.</summary>
public enum EkuOption
{
    /// <summary>Document signing + secure email.</summary>
    DocumentSigningAndSecureEmail,
    /// <summary>Document signing only.</summary>
    DocumentSigning,
    /// <summary>Secure email only.</summary>
    SecureEmail,
    /// <summary>Client Authentication only.</summary>
    ClientAuthenticationOnly,
    /// <summary>No Enhanced Key Usage extension.</summary>
    None
}

/// <summary>Key usage chosen in the create-certificate dialog.</summary>
public enum KeyUsageOption
{
    /// <summary>Digital Signature + Non-Repudiation.</summary>
    DigitalSignatureNonRepudiation,
    /// <summary>Digital Signature only.</summary>
    DigitalSignature,
    /// <summary>Key Encipherment only.</summary>
    KeyEnciphermentOnly
}

/// <summary>Private key provider chosen in the create-certificate dialog.</summary>
public enum KeyProviderOption
{
    /// <summary>Software key storage.</summary>
    Software,
    /// <summary>TPM-backed key storage.</summary>
    Tpm
}
