using DevCertManager.Services.Ca;
using static DevCertManager.Tests.MainViewModelHarness;

namespace DevCertManager.Tests;

/// <summary>The main window's jobs, through the view model on the tests' own stores.</summary>
public sealed class MainViewModelTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets fresh stores and a fresh
    /// harness. Dispose removes them afterwards.
    /// </summary>
    private readonly MainViewModelHarness _harness = new();

    public void Dispose() => _harness.Dispose();

    [Fact]
    public async Task RefreshListsDevCertificatesAndShowAllAddsTheOthers()
    {
        var vm = _harness.ViewModel;
        _harness.AddUserCertificate("Zed Dev");
        _harness.AddUserCertificate("Alien", organization: "Other Org");

        // "Alien" carries another organization, so the default filter leaves it out.
        await vm.RefreshCommand.ExecuteAsync(null);

        Assert.Equal("Not installed", vm.RootCa.StatusText);
        Assert.Equal(_harness.Authority.Root.Thumbprint, vm.RootCa.Thumbprint);
        Assert.Equal($@"CurrentUser\{IssuingStore}", vm.IssuingCa.Store);
        Assert.Equal(["Zed Dev"], vm.Certificates.Select(row => row.CommonName));
        // No CA is installed in the test stores yet, so no certificate builds a valid chain and
        // the valid count is 0.
        Assert.Equal($@"1 DEV certificate(s) in CurrentUser\{UserStore} (0 valid)", vm.CertificateSummary);

        // Toggling the filter reloads the list on its own.
        await _harness.ShowAllCertificatesAsync();

        Assert.Equal(["Zed Dev", "Alien"], vm.Certificates.Select(row => row.CommonName));
        Assert.Equal($@"2 certificate(s) in CurrentUser\{UserStore}, 1 created by this tool (0 valid)", vm.CertificateSummary);
    }

    [Fact]
    public async Task InstallCaAddsItOnceAndRemoveCaTakesItOut()
    {
        var vm = _harness.ViewModel;

        await vm.InstallCaCommand.ExecuteAsync(CaKind.Root);
        // The log is written asynchronously, so the test waits for the line instead of reading it
        // straight away.
        await _harness.WaitForLogAsync($@"Root CA installed into CurrentUser\{RootStore}.");
        // A second install only logs. The store check below proves the root was not added twice.
        await vm.InstallCaCommand.ExecuteAsync(CaKind.Root);
        await _harness.WaitForLogAsync("Root CA is already installed.");

        Assert.True(vm.RootCa.IsInstalled);
        Assert.Equal([_harness.Authority.Root.Thumbprint], TestCertificates.Thumbprints(RootStore));

        await vm.RemoveCaCommand.ExecuteAsync(CaKind.Root);
        await _harness.WaitForLogAsync($@"Root CA removed from CurrentUser\{RootStore}.");

        Assert.False(vm.RootCa.IsInstalled);
        Assert.Empty(TestCertificates.Thumbprints(RootStore));
    }

    [Fact]
    public async Task InstallAllCasPutsEachIntoItsStore()
    {
        var vm = _harness.ViewModel;

        await vm.InstallAllCasCommand.ExecuteAsync(null);

        Assert.True(vm.RootCa.IsInstalled);
        Assert.True(vm.IssuingCa.IsInstalled);
        Assert.Equal([_harness.Authority.Root.Thumbprint], TestCertificates.Thumbprints(RootStore));
        Assert.Equal([_harness.Authority.Issuing.Thumbprint], TestCertificates.Thumbprints(IssuingStore));
    }

    [Fact]
    public async Task RemoveForeignCasRemovesAnOlderGenerationAndKeepsTheExpectedCa()
    {
        var vm = _harness.ViewModel;
        // This is a fresh CA from the same generator, so its root has the tool's subject but
        // another thumbprint. That makes it foreign rather than expected.
        var (rootPfx, issuingPfx) = CaGenerator.Generate();
        using var older = DevCertificateAuthority.Load(rootPfx, issuingPfx);
        using var olderRoot = older.RootPublic();
        TestCertificates.Add(RootStore, olderRoot);
        // The expected root is installed beside the older one, so the removal must tell the two
        // apart.
        await vm.InstallCaCommand.ExecuteAsync(CaKind.Root);

        Assert.True(vm.RootCa.HasForeign);
        Assert.Contains(olderRoot.Thumbprint, vm.RootCa.ForeignText);

        await vm.RemoveForeignCasCommand.ExecuteAsync(null);

        await _harness.WaitForLogAsync("1 other DEV CA certificate(s) removed.");
        Assert.False(vm.RootCa.HasForeign);
        Assert.True(vm.RootCa.IsInstalled);
        Assert.Equal([_harness.Authority.Root.Thumbprint], TestCertificates.Thumbprints(RootStore));
    }

    [Fact]
    public void ExportRootCerWritesTheRootAndACancelledPickerWritesNothing()
    {
        var vm = _harness.ViewModel;
        var path = Path.Combine(_harness.Folder.FullName, "root.cer");

        // With no SavePath the picker acts as cancelled, and no file may appear.
        vm.ExportRootCerCommand.Execute(null);
        Assert.Empty(_harness.Folder.GetFiles());

        _harness.Picker.SavePath = path;
        vm.ExportRootCerCommand.Execute(null);
        Assert.Equal(_harness.Authority.Root.RawData, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task CopyThumbprintPutsItOnTheClipboard()
    {
        _harness.ViewModel.CopyThumbprintCommand.Execute("AB12");

        Assert.Equal("AB12", _harness.Dialogs.Clipboard);
        await _harness.WaitForLogAsync("Copied AB12");
    }

    [Fact]
    public async Task DeleteSelectedDeletesOnlyAfterConfirmation()
    {
        var vm = _harness.ViewModel;
        _harness.AddUserCertificate("Doomed");
        var kept = _harness.AddUserCertificate("Kept");
        await vm.RefreshCommand.ExecuteAsync(null);
        vm.SetSelection(vm.Certificates.Where(row => row.CommonName == "Doomed"));

        // Dialogs.Answer starts false, so this first delete is declined and the store keeps both
        // certificates.
        await vm.DeleteSelectedCommand.ExecuteAsync(null);
        Assert.Equal(2, TestCertificates.Thumbprints(UserStore).Length);

        _harness.Dialogs.Answer = true;
        await vm.DeleteSelectedCommand.ExecuteAsync(null);

        // Both attempts asked for confirmation; only the second went ahead.
        Assert.Equal(2, _harness.Dialogs.Confirmations);
        Assert.Equal([kept], TestCertificates.Thumbprints(UserStore));
        Assert.Equal(["Kept"], vm.Certificates.Select(row => row.CommonName));
        await _harness.WaitForLogAsync("1 certificate(s) and keys deleted.");
    }

    [Fact]
    public async Task DeleteAllDevLeavesOtherCertificates()
    {
        var vm = _harness.ViewModel;
        _harness.AddUserCertificate("Dev One");
        _harness.AddUserCertificate("Dev Two");
        var foreign = _harness.AddUserCertificate("Alien", organization: "Other Org");
        // Showing all puts the foreign certificate in the list. Its survival proves Delete All
        // picks by creator, not by what is visible.
        await _harness.ShowAllCertificatesAsync();
        _harness.Dialogs.Answer = true;

        await vm.DeleteAllDevCommand.ExecuteAsync(null);

        Assert.Equal([foreign], TestCertificates.Thumbprints(UserStore));
        await _harness.WaitForLogAsync("2 certificate(s) and keys deleted.");
    }

    [Fact]
    public async Task ExportSelectedCerWritesOneFilePerSelectedCertificate()
    {
        var vm = _harness.ViewModel;
        var thumbprint = _harness.AddUserCertificate("Jo Dev (expired)");
        _harness.AddUserCertificate("Not Selected");
        await vm.RefreshCommand.ExecuteAsync(null);
        vm.SetSelection(vm.Certificates.Where(row => row.Thumbprint == thumbprint));
        _harness.Picker.Folder = _harness.Folder.FullName;

        vm.ExportSelectedCerCommand.Execute(null);

        var file = Assert.Single(_harness.Folder.GetFiles());
        // The file name is the common name, kept as is with spaces and parentheses, plus the first
        // 8 thumbprint characters.
        Assert.Equal($"Jo Dev (expired)_{thumbprint[..8]}.cer", file.Name);
        using var exported = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificateFromFile(file.FullName);
        Assert.Equal(thumbprint, exported.Thumbprint);
        // A .cer export carries only the public certificate.
        Assert.False(exported.HasPrivateKey);
    }
}
