/*
 * Carries the caller's choices for generating development certificates as an immutable record:
 * only Name is required, Count defaults to one, UPN and SID inclusion default to on, and the enum
 * options start at their default values.
 */
namespace DevCertManager.Services.UserCerts;

/// <summary>
/// Parameter für das Erzeugen von Entwicklungszertifikaten.
/// </summary>
#pragma warning disable CA1308
public sealed record CertificateOptions
{
    public required string Name { get; init; }
    public int Count { get; init; } = 1;
    public KeyAlgorithmOption KeyAlgorithm { get; init; }
    public KeyProviderOption KeyProvider { get; init; }
    public bool Exportable { get; init; }
    public ValidityOption Validity { get; init; }

    /// <summary>
    /// These optional explicit bounds are not tied to Validity anywhere in this record.
    /// </summary>
    public DateTime? CustomNotBefore { get; init; }
    public DateTime? CustomNotAfter { get; init; }

    public KeyUsageOption KeyUsage { get; init; }
    public EkuOption Eku { get; init; }

    public IssuerOption Issuer { get; init; }

    public bool IncludeUpn { get; init; } = true;

    public bool IncludeSid { get; init; } = true;
}
#pragma warning restore CA1308
