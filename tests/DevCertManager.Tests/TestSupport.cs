using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DevCertManager.Services.Ca;
using DevCertManager.Services.Common;
using DevCertManager.Services.UI;
using DevCertManager.Services.UserCerts;
using DevCertManager.ViewModels;

namespace DevCertManager.Tests;

/// <summary>Answers the file pickers as a user would: the configured path, or null for Cancel.</summary>
internal sealed class TestFilePicker : IFilePicker
{
    public string? SavePath { get; set; }

    public string? Folder { get; set; }

    public string? SaveFile(string title, string filter, string defaultFileName) => SavePath;

    public string? PickFolder(string title) => Folder;
}

/// <summary>Answers confirmations with <see cref="Answer"/> and keeps what was copied.</summary>
internal sealed class TestDialogs : IDialogService
{
    public bool Answer { get; set; }

    public int Confirmations { get; private set; }

    public string? Clipboard { get; private set; }

    public CertificateOptions? ShowCreateCertificates(string defaultName) => null;

    public bool Confirm(string title, string message, string confirmButtonText)
    {
        Confirmations++;
        return Answer;
    }

    public void CopyToClipboard(string text) => Clipboard = text;

    public void OpenCertificateManager()
    {
    }
}

internal static class TestCertificates
{
    /// <summary>A user certificate with the tool's OU and the given O, signed by the DEV issuing CA.</summary>
    public static X509Certificate2 Issue(
        DevCertificateAuthority authority,
        string commonName,
        string organization = CertificateNames.Organization,
        DateTimeOffset? notBefore = null,
        DateTimeOffset? notAfter = null)
    {
        using var key = RSA.Create(2048);
        var name = new X500DistinguishedNameBuilder();
        name.AddOrganizationName(organization);
        name.AddOrganizationalUnitName(CertificateNames.UserOrganizationalUnit);
        name.AddCommonName(commonName);
        var request = new CertificateRequest(name.Build(), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var signed = request.Create(
            authority.Issuing,
            notBefore ?? DateTimeOffset.Now.AddDays(-1),
            notAfter ?? DateTimeOffset.Now.AddYears(1),
            SerialNumbers.Create());
        return signed.CopyWithPrivateKey(key);
    }

    public static void Add(string storeName, X509Certificate2 certificate)
    {
        using var store = new X509Store(storeName, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificate);
    }

    public static string[] Thumbprints(string storeName)
    {
        using var store = new X509Store(storeName, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        return store.Certificates.Select(certificate => certificate.Thumbprint).ToArray();
    }

    /// <summary>Removes every certificate from the test's own stores.</summary>
    public static void Clear(params string[] storeNames)
    {
        foreach (var storeName in storeNames)
        {
            using var store = new X509Store(storeName, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.RemoveRange(store.Certificates);
        }
    }
}

/// <summary>
/// <see cref="MainViewModel"/> built the way MainWindow builds it, on store names of the tests'
/// own, with a test picker and dialog service.
/// </summary>
internal sealed class MainViewModelHarness : IDisposable
{
    public const string RootStore = "DevCertTests.Root";
    public const string IssuingStore = "DevCertTests.CA";
    public const string UserStore = "DevCertTests.My";

    public static readonly CurrentUserInfo User = new(null!, null, "Test User", @"TEST\user");

    public DevCertificateAuthority Authority { get; } = DevCertificateAuthority.LoadEmbedded();

    public TestFilePicker Picker { get; } = new();

    public TestDialogs Dialogs { get; } = new();

    public DirectoryInfo Folder { get; } = Directory.CreateTempSubdirectory("devcert-tests");

    public MainViewModel ViewModel { get; }

    public MainViewModelHarness()
    {
        TestCertificates.Clear(RootStore, IssuingStore, UserStore);
        ViewModel = new MainViewModel(
            Authority,
            new CaStoreService(Authority, StoreLocation.CurrentUser, RootStore, IssuingStore),
            new UserCertificateStoreService(StoreLocation.CurrentUser, UserStore),
            new UserCertificateFactory(Authority, User),
            new CertificateExporter(Authority),
            User,
            Picker,
            Dialogs);
    }

    /// <summary>Adds a DEV user certificate (or another's, with another O) to the user store.</summary>
    public string AddUserCertificate(string commonName, string organization = CertificateNames.Organization)
    {
        using var certificate = TestCertificates.Issue(Authority, commonName, organization);
        TestCertificates.Add(UserStore, certificate);
        return certificate.Thumbprint;
    }

    /// <summary>Turns the filter on and waits for the reload that it starts on its own.</summary>
    public async Task ShowAllCertificatesAsync()
    {
        ViewModel.ShowAllCertificates = true;
        while (ViewModel.IsBusy)
        {
            await Task.Delay(10);
        }
    }

    /// <summary>Log lines are posted through Progress, so they are waited for.</summary>
    public async Task WaitForLogAsync(string text)
    {
        for (var attempt = 0; attempt < 500; attempt++)
        {
            if (ViewModel.LogLines.ToArray().Any(line => line.Contains(text, StringComparison.Ordinal)))
            {
                return;
            }
            await Task.Delay(10);
        }
        Assert.Fail($"No log line contains '{text}'. Log:\n{string.Join("\n", ViewModel.LogLines.ToArray())}");
    }

    public void Dispose()
    {
        TestCertificates.Clear(RootStore, IssuingStore, UserStore);
        Folder.Delete(recursive: true);
        Authority.Dispose();
    }
}
