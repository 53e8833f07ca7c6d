using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using DevCertManager.Services.UserCerts;

namespace DevCertManager.ViewModels;

/// <summary>
/// Backs the certificate creation dialog. It holds the common name and how many certificates to
/// issue. It also holds the key algorithm and provider, the validity preset or custom dates, the
/// EKUs, the key usage, the UPN and SID entries and the issuer, plus the matching choice lists.
/// </summary>
internal sealed partial class CreateCertificatesViewModel : ObservableObject
{
    /// <summary>The largest number of certificates that can be issued at once.</summary>
    public const int MaxCount = 200;

    /// <summary>
    /// Only the name comes from the caller. The other selections start at their field initializers
    /// or at their enum type's default value.
    /// </summary>
    public CreateCertificatesViewModel(string defaultName)
    {
        _name = defaultName;
    }

    /// <summary>
    /// The source generator turns this field into a Name property. Because IsValid and
    /// ValidationMessage are computed rather than stored, each change to Name also raises change
    /// notifications for both, so bound controls re-read them.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsValid), nameof(ValidationMessage))]
    private string _name;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsValid), nameof(ValidationMessage))]
    private int _count = 1;

    public IReadOnlyList<Choice<KeyAlgorithmOption>> KeyAlgorithms { get; } =
    [
        new(KeyAlgorithmOption.Rsa2048, "RSA 2048"),
        new(KeyAlgorithmOption.Rsa3072, "RSA 3072"),
        new(KeyAlgorithmOption.Rsa4096, "RSA 4096"),
        new(KeyAlgorithmOption.EcdsaP256, "ECDSA P-256"),
        new(KeyAlgorithmOption.EcdsaP384, "ECDSA P-384"),
    ];

    public IReadOnlyList<Choice<KeyProviderOption>> KeyProviders { get; } =
    [
        new(KeyProviderOption.Software, "Software (Microsoft Software Key Storage Provider)"),
        new(KeyProviderOption.Tpm, "TPM (Microsoft Platform Crypto Provider, never exportable)"),
    ];

    /// <summary>
    /// IsTpm and the TPM key-size check in ValidationMessage both depend on this value, so changing
    /// the provider refreshes all three.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsTpm), nameof(ValidationMessage), nameof(IsValid))]
    private KeyProviderOption _keyProvider;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ValidationMessage), nameof(IsValid))]
    private KeyAlgorithmOption _keyAlgorithm;

    /// <summary>
    /// Validation ignores this flag, but ToOptions clears it when the TPM provider is chosen, even
    /// if it is still set here.
    /// </summary>
    [ObservableProperty]
    private bool _exportable;

    public bool IsTpm => KeyProvider == KeyProviderOption.Tpm;

    public IReadOnlyList<Choice<ValidityOption>> Validities { get; } =
    [
        new(ValidityOption.Valid2Years, "Valid (yesterday + 2 years)"),
        new(ValidityOption.Expired, "Expired (ended yesterday)"),
        new(ValidityOption.NotYetValid, "Not yet valid (starts in 30 days)"),
        new(ValidityOption.Custom, "Custom"),
    ];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCustomValidity), nameof(IsValid), nameof(ValidationMessage))]
    private ValidityOption _validity;

    public bool IsCustomValidity => Validity == ValidityOption.Custom;

    /// <summary>
    /// The dates are nullable so that an empty date entry becomes null, which validation rejects
    /// only while Custom validity is selected.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsValid), nameof(ValidationMessage))]
    private DateTime? _customNotBefore = DateTime.Today;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsValid), nameof(ValidationMessage))]
    private DateTime? _customNotAfter = DateTime.Today.AddYears(1);

    public IReadOnlyList<Choice<KeyUsageOption>> KeyUsages { get; } =
    [
        new(KeyUsageOption.DigitalSignatureNonRepudiation, "Digital signature + non-repudiation"),
        new(KeyUsageOption.DigitalSignature, "Digital signature"),
        new(KeyUsageOption.KeyEnciphermentOnly, "Key encipherment only (not for signing)"),
    ];

    [ObservableProperty]
    private KeyUsageOption _keyUsage;

    public IReadOnlyList<Choice<EkuOption>> Ekus { get; } =
    [
        new(EkuOption.DocumentSigningAndSecureEmail, "Document Signing + Secure Email"),
        new(EkuOption.DocumentSigning, "Document Signing"),
        new(EkuOption.SecureEmail, "Secure Email"),
        new(EkuOption.ClientAuthenticationOnly, "Client Authentication only (not for signing)"),
        new(EkuOption.None, "None (any purpose)"),
    ];

    [ObservableProperty]
    private EkuOption _eku;

    public IReadOnlyList<Choice<IssuerOption>> Issuers { get; } =
    [
        new(IssuerOption.DevIssuingCa, "DEV Issuing CA (trusted once the DEV CA is installed)"),
        new(IssuerOption.SelfSigned, "Self-signed (untrusted)"),
    ];

    [ObservableProperty]
    private IssuerOption _issuer;

    [ObservableProperty]
    private bool _includeUpn = true;

    [ObservableProperty]
    private bool _includeSid = true;

    /// <summary>
    /// Nothing is cached: each read runs the full ValidationMessage check again.
    /// </summary>
    public bool IsValid => ValidationMessage is null;

    public string? ValidationMessage
    {
        get
        {
            // The checks run in order and the first failure is returned, so only one message shows
            // at a time. For example, a blank name with a count of 0 yields "Enter a name." and
            // not the count message.
            if (string.IsNullOrWhiteSpace(Name))
            {
                return "Enter a name.";
            }

            // These characters have special meaning in a distinguished name string, so the name is
            // refused rather than escaped.
            if (Name.IndexOfAny([',', '=', '+', '"', '\\', '<', '>', ';']) >= 0)
            {
                return "The name must not contain , = + \" \\ < > ;";
            }

            // The range is inclusive at both ends: 1 and 200 pass, while 0 and 201 fail.
            if (Count is < 1 or > MaxCount)
            {
                return $"Count must be between 1 and {MaxCount}.";
            }

            // Equal dates also fail because the comparison is <=. For example, a start and end
            // both on the same day is rejected. Custom dates are checked only while Custom is
            // selected.
            if (IsCustomValidity &&
                (CustomNotBefore is null || CustomNotAfter is null || CustomNotAfter <= CustomNotBefore))
            {
                return "Enter a custom validity with the end after the start.";
            }

            // The or-pattern applies only to KeyAlgorithm, so the check reads as TPM and (RSA 4096
            // or P-384). With the software provider, every algorithm passes.
            if (IsTpm && KeyAlgorithm is KeyAlgorithmOption.Rsa4096 or KeyAlgorithmOption.EcdsaP384)
            {
                return "Most TPMs only support RSA 2048/3072 and ECDSA P-256.";
            }

            return null;
        }
    }

    /// <summary>
    /// This does no validation of its own. It trims the name and turns off exportability for TPM
    /// keys. It passes the custom dates along even when another validity preset is selected.
    /// </summary>
    public CertificateOptions ToOptions() => new()
    {
        Name = Name.Trim(),
        Count = Count,
        KeyAlgorithm = KeyAlgorithm,
        KeyProvider = KeyProvider,
        Exportable = Exportable && !IsTpm,
        Validity = Validity,
        CustomNotBefore = CustomNotBefore,
        CustomNotAfter = CustomNotAfter,
        KeyUsage = KeyUsage,
        Eku = Eku,
        Issuer = Issuer,
        IncludeUpn = IncludeUpn,
        IncludeSid = IncludeSid,
    };
}
