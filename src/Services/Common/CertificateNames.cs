namespace DevCertManager.Services.Common;

/// <summary>
/// The fixed distinguished names and tool OIDs, in one place instead of string literals next to
/// the certificate code.
/// </summary>
internal static class CertificateNames
{
    public const string Organization = "PriviZa";
    public const string CaOrganizationalUnit = "Development - NOT FOR PRODUCTION";
    public const string UserOrganizationalUnit = "PeldetecBuilder DEV User";

    public const string RootCommonName = "PeldetecBuilder DEV Root CA";
    public const string IssuingCommonName = "PeldetecBuilder DEV Issuing CA";

    /// <summary>
    /// Friendly name prefix of all certificates we create.
    /// </summary>
    public const string FriendlyNamePrefix = "LB DEV - ";

    /// <summary>Extended Key Usages of the DEV user certificates.</summary>
    public const string DocumentSigningOid = "1.3.6.1.4.1.311.10.3.12";
    public const string SecureEmailOid = "1.3.6.1.5.5.7.3.4";

    public const string ClientAuthenticationOid = "1.3.6.1.5.5.7.3.2";

    /// <summary>
    /// szOID_NTDS_CA_SECURITY_EXT — the certificate carries the AD account SID.
    /// </summary>
    public const string NtdsCaSecurityExtensionOid = "1.3.6.1.4.1.311.25.2";

    /// <summary>
    /// szOID_NTDS_OBJECTSID inside the NTDS CA SECURITY extension.
    /// </summary>
    public const string NtdsObjectSidOid = "1.3.6.1.4.1.311.25.2.1";

    /// <summary>
    /// These strings mirror the names built in code; they must stay in sync with the constants
    /// above.
    /// </summary>
    public static string RootSubject =>
        $"CN={RootCommonName}, OU={CaOrganizationalUnit}, O={Organization}";
    public static string IssuingSubject =>
        $"CN={IssuingCommonName}, OU={CaOrganizationalUnit}, O={Organization}";
}
