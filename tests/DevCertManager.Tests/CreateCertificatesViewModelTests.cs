using DevCertManager.Services.UserCerts;
using DevCertManager.ViewModels;

namespace DevCertManager.Tests;

public sealed class CreateCertificatesViewModelTests
{
    [Fact]
    public void ValidationNamesTheFirstBrokenRule()
    {
        // Each step breaks one rule and is fixed again before the next, so every message below is
        // the only rule broken at that moment.
        var vm = new CreateCertificatesViewModel("Jo Dev");
        Assert.True(vm.IsValid);

        vm.Name = " ";
        Assert.Equal("Enter a name.", vm.ValidationMessage);
        vm.Name = "Jo, Dev";
        Assert.Equal("The name must not contain , = + \" \\ < > ;", vm.ValidationMessage);
        vm.Name = "Jo Dev";

        vm.Count = 0;
        Assert.Equal("Count must be between 1 and 200.", vm.ValidationMessage);
        vm.Count = CreateCertificatesViewModel.MaxCount + 1;
        Assert.False(vm.IsValid);
        vm.Count = CreateCertificatesViewModel.MaxCount;
        Assert.True(vm.IsValid);

        // Switching to Custom is valid straight away, so the default custom dates must already
        // have the end after the start.
        vm.Validity = ValidityOption.Custom;
        Assert.True(vm.IsValid);
        vm.CustomNotAfter = vm.CustomNotBefore;
        Assert.Equal("Enter a custom validity with the end after the start.", vm.ValidationMessage);
        // Expired ignores the custom dates, so the equal start and end no longer count.
        vm.Validity = ValidityOption.Expired;
        Assert.True(vm.IsValid);

        vm.KeyAlgorithm = KeyAlgorithmOption.EcdsaP384;
        Assert.True(vm.IsValid);
        // P-384 on its own is fine; only the TPM provider rejects it.
        vm.KeyProvider = KeyProviderOption.Tpm;
        Assert.Equal("Most TPMs only support RSA 2048/3072 and ECDSA P-256.", vm.ValidationMessage);
    }

    [Fact]
    public void ValidationChangesAreAnnounced()
    {
        var vm = new CreateCertificatesViewModel("Jo Dev");
        var changed = new List<string?>();
        vm.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        vm.Count = 0;
        vm.KeyProvider = KeyProviderOption.Tpm;

        // Setting TPM leaves the form invalid, yet IsValid is still announced again. The count of
        // 2 shows it is raised on every relevant change, not only when its value flips.
        Assert.Equal(2, changed.Count(name => name == nameof(vm.IsValid)));
        Assert.Contains(nameof(vm.IsTpm), changed);
    }

    [Fact]
    public void ToOptionsTrimsTheNameAndNeverExportsATpmKey()
    {
        var vm = new CreateCertificatesViewModel("  Jo Dev  ")
        {
            Count = 3,
            Exportable = true,
            Eku = EkuOption.SecureEmail,
            IncludeSid = false,
        };

        var options = vm.ToOptions();
        Assert.Equal("Jo Dev", options.Name);
        Assert.Equal(3, options.Count);
        Assert.True(options.Exportable);
        Assert.Equal(EkuOption.SecureEmail, options.Eku);
        Assert.False(options.IncludeSid);
        Assert.True(options.IncludeUpn);

        // A TPM key is never exported, even with Exportable still true.
        vm.KeyProvider = KeyProviderOption.Tpm;
        Assert.False(vm.ToOptions().Exportable);
    }
}
