/*
 * Backs the main window: it installs and removes the DEV root and issuing CAs, and it creates,
 * lists, deletes and exports user certificates. Most commands run through RunBusyAsync, which
 * drops a request while another one is running, shows a status line, and logs any exception
 * instead of letting it escape. Store and key work runs inside Task.Run. Errors and progress come
 * back through Progress<T> objects, so log lines and status text are updated on the captured UI
 * context. Each operation that changes a store ends by calling RefreshCaStatus and
 * RefreshCertificatesAsync, which rebuild the CA panels and the certificate list from the stores.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DevCertManager.Services.Ca;
using DevCertManager.Services.Common;
using DevCertManager.Services.UI;
using DevCertManager.Services.UserCerts;

namespace DevCertManager.ViewModels;

internal sealed partial class MainViewModel : ObservableObject
{
    private readonly DevCertificateAuthority _authority;
    private readonly CaStoreService _caStore;
    private readonly UserCertificateStoreService _userStore;
    private readonly UserCertificateFactory _factory;
    private readonly CertificateExporter _exporter;
    private readonly CurrentUserInfo _user;
    private readonly IFilePicker _filePicker;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Built in the constructor over a Progress&lt;string&gt;, so log lines written from background
    /// tasks are posted to the context of the thread that constructed the view model.
    /// </summary>
    private readonly OperationLog _log;

    /// <summary>
    /// Snapshot of the rows last passed to SetSelection. It starts empty, so selection-based
    /// commands see no rows until the view reports a selection.
    /// </summary>
    private IReadOnlyList<UserCertificateRowViewModel> _selected = [];

    public CaStatusViewModel RootCa { get; } = new(CaKind.Root, "Root CA");

    public CaStatusViewModel IssuingCa { get; } = new(CaKind.Issuing, "Issuing CA");

    /// <summary>
    /// Cleared and refilled on every RefreshCertificatesAsync, so row objects do not outlive a
    /// refresh.
    /// </summary>
    public ObservableCollection<UserCertificateRowViewModel> Certificates { get; } = [];

    /// <summary>
    /// Only appended to in this class. AddLogLine adds one entry per logged message.
    /// </summary>
    public ObservableCollection<string> LogLines { get; } = [];

    /// <summary>
    /// Set only by RunBusyAsync. While it is true, further RunBusyAsync calls return immediately
    /// without running their action.
    /// </summary>
    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial bool ShowAllCertificates { get; set; }

    [ObservableProperty]
    public partial string StatusText { get; set; } = "Ready";

    [ObservableProperty]
    public partial string CertificateSummary { get; set; } = string.Empty;

    [ObservableProperty]
    public partial int SelectedCount { get; set; }

    [ObservableProperty]
    public partial string? LastLogLine { get; set; }

    public string UserText { get; }

    public string UserStoreText { get; }

    public MainViewModel(
        DevCertificateAuthority authority,
        CaStoreService caStore,
        UserCertificateStoreService userStore,
        UserCertificateFactory factory,
        CertificateExporter exporter,
        CurrentUserInfo user,
        IFilePicker filePicker,
        IDialogService dialogs)
    {
        _authority = authority;
        _caStore = caStore;
        _userStore = userStore;
        _factory = factory;
        _exporter = exporter;
        _user = user;
        _filePicker = filePicker;
        _dialogs = dialogs;
        _log = new OperationLog(new Progress<string>(AddLogLine));

        // The SID falls back to "?" and the UPN to a note, so the header still renders for local
        // accounts that lack either value.
        UserText = $"{user.AccountName}   ·   SID {user.Sid?.Value ?? "?"}   ·   UPN {user.UserPrincipalName ?? "(none, not a domain account)"}";
        UserStoreText = userStore.StoreDisplayName;
    }

    /// <summary>
    /// Reached through the Progress&lt;string&gt; handed to OperationLog, so it runs on the
    /// captured context even when the log call came from a background thread.
    /// </summary>
    private void AddLogLine(string line)
    {
        LogLines.Add(line);
        LastLogLine = line;
    }

    public void SetSelection(IEnumerable<UserCertificateRowViewModel> selected)
    {
        // ToList copies the sequence, so later changes to the view's selection do not change
        // _selected until SetSelection is called again.
        _selected = selected.ToList();
        SelectedCount = _selected.Count;
    }

    /// <summary>
    /// Toggling the filter starts a refresh. If an operation is already busy, RunBusyAsync ignores
    /// it, and the list keeps its old filter until the next refresh.
    /// </summary>
    async partial void OnShowAllCertificatesChanged(bool value) => await RefreshAsync();

    [RelayCommand]
    private Task RefreshAsync() => RunBusyAsync("Refreshing", async () =>
    {
        RefreshCaStatus();
        await RefreshCertificatesAsync();
    });

    [RelayCommand]
    private Task InstallCaAsync(CaKind kind) => RunBusyAsync($"Installing {kind} CA", async () =>
    {
        InstallCa(kind);
        RefreshCaStatus();
        await RefreshCertificatesAsync();
    });

    [RelayCommand]
    private Task RemoveCaAsync(CaKind kind) => RunBusyAsync($"Removing {kind} CA", async () =>
    {
        // Remove returns false when nothing matching was installed, and only the log message
        // differs between the two outcomes.
        if (_caStore.Remove(kind))
        {
            _log.Info($"{kind} CA removed from {_caStore.StoreDisplayName(kind)}.");
        }
        else
        {
            _log.Info($"{kind} CA was not installed.");
        }

        RefreshCaStatus();
        await RefreshCertificatesAsync();
    });

    [RelayCommand]
    private Task InstallAllCasAsync() => RunBusyAsync("Installing DEV CA", async () =>
    {
        // Root before issuing: a chain can only be built once its whole path is trusted.
        InstallCa(CaKind.Root);
        // Runs even if the root install logged a CryptographicException, because InstallCa catches
        // that itself. Any other exception propagates to RunBusyAsync, and then neither this step
        // nor the refresh runs.
        InstallCa(CaKind.Issuing);
        RefreshCaStatus();
        await RefreshCertificatesAsync();
    });

    [RelayCommand]
    private Task RemoveForeignCasAsync() => RunBusyAsync("Removing other DEV CA certificates", async () =>
    {
        // Sums the counts from both stores into one log line. The issuing store is cleared before
        // the root store, the reverse of the install order.
        var removed = _caStore.RemoveForeign(CaKind.Issuing) + _caStore.RemoveForeign(CaKind.Root);
        _log.Info($"{removed} other DEV CA certificate(s) removed.");
        RefreshCaStatus();
        await RefreshCertificatesAsync();
    });

    [RelayCommand]
    private void ExportRootCer()
    {
        // A null path means the picker was cancelled, and nothing is written.
        var path = _filePicker.SaveFile("Export DEV root CA", "Certificate (*.cer)|*.cer", "NormeRex-DEV-Root-CA.cer");

        if (path is null)
        {
            return;
        }

        // The using disposes the root certificate once it has been written to the .cer file.
        using var root = _authority.RootPublic();
        CertificateExporter.ExportCer(root, path);
        _log.Info($"Root CA exported to {path}");
    }

    [RelayCommand]
    private void CopyThumbprint(string? thumbprint)
    {
        // Null or empty thumbprints are ignored, so a binding with no value does nothing.
        if (string.IsNullOrEmpty(thumbprint))
        {
            return;
        }

        _dialogs.CopyToClipboard(thumbprint);
        _log.Info($"Copied {thumbprint}");
    }

    [RelayCommand]
    private void OpenCertificateManager() => _dialogs.OpenCertificateManager();

    [RelayCommand]
    private async Task CreateCertificatesAsync()
    {
        var options = _dialogs.ShowCreateCertificates(_user.DisplayName);

        if (options is null)
        {
            return;
        }

        // Pairs the same options with indexes 1..Count. For example, Count 3 yields (options,1),
        // (options,2) and (options,3), and the factory uses the index to tell the names apart.
        await CreateAsync(Enumerable.Range(1, options.Count).Select(index => (options, index)).ToList());
    }

    [RelayCommand]
    private Task CreateTestSetAsync()
    {
        // One certificate per variant, each distinguishable by CN, EKU, key usage and validity, so
        // anything that consumes them sees a realistic spread of cases.
        var name = _user.DisplayName;
        // Every variant below starts from these defaults and overrides exactly one aspect besides
        // its name.
        var baseOptions = new CertificateOptions { Name = name };

        CertificateOptions[] variants =
        [
            baseOptions with { Name = $"{name} (valid RSA)" },
            baseOptions with
            {
                Name = $"{name} (valid ECDSA)",
                KeyAlgorithm = KeyAlgorithmOption.EcdsaP256,
            },
            baseOptions with { Name = $"{name} (valid exportable)", Exportable = true },
            baseOptions with { Name = $"{name} (expired)", Validity = ValidityOption.Expired },
            baseOptions with { Name = $"{name} (not yet valid)", Validity = ValidityOption.NotYetValid },
            baseOptions with
            {
                Name = $"{name} (client auth only)",
                Eku = EkuOption.ClientAuthenticationOnly,
            },
            baseOptions with
            {
                Name = $"{name} (key encipherment only)",
                KeyUsage = KeyUsageOption.KeyEnciphermentOnly,
            },
            baseOptions with { Name = $"{name} (self-signed)", Issuer = IssuerOption.SelfSigned },
        ];

        // Each variant is created once with index 1, so its name suffix alone tells the eight
        // apart.
        return CreateAsync(variants.Select(options => (options, 1)).ToList());
    }

    [RelayCommand]
    private Task DeleteSelectedAsync() =>
        DeleteAsync(_selected.Where(row => row.IsDevCertificate).ToList());

    [RelayCommand]
    private Task DeleteAllDevAsync() =>
        DeleteAsync(Certificates.Where(row => row.IsDevCertificate).ToList());

    [RelayCommand]
    private void ExportSelectedCer() =>
        ExportSelected("cer", CertificateExporter.ExportCer, _ => true);

    [RelayCommand]
    private void ExportSelectedPfx()
    {
        // Only rows whose info reports CanExportPfx are exported. The password note is logged only
        // when at least one file was written.
        var count = ExportSelected("pfx", _exporter.ExportPfx, row => row.Info.CanExportPfx);

        if (count > 0)
        {
            _log.Info("PFX password: \"dev\" (PFX files contain the DEV CA chain).");
        }
    }

    private void InstallCa(CaKind kind)
    {
        try
        {
            // Install returns false when the CA is already present, so running this again only
            // logs the fact.
            _log.Info(_caStore.Install(kind)
                ? $"{kind} CA installed into {_caStore.StoreDisplayName(kind)}."
                : $"{kind} CA is already installed.");
        }
        catch (CryptographicException exception)
        {
            _log.Error($"{kind} CA not installed: {exception.Message}");
        }
    }

    private async Task CreateAsync(IReadOnlyList<(CertificateOptions Options, int Index)> items)
    {
        await RunBusyAsync("Creating certificates", async () =>
        {
            // Reports the number of successes, not of items processed. For example, with three
            // items and a failing second one, the status shows 1/3, 1/3 and then 2/3.
            IProgress<int> progress = new Progress<int>(done => StatusText = $"Creating certificates {done}/{items.Count}...");
            IProgress<string> errors = new Progress<string>(_log.Error);

            // RSA key generation is CPU-heavy; keep the UI responsive.
            var created = await Task.Run(() =>
            {
                var done = 0;

                foreach (var (options, index) in items)
                {
                    try
                    {
                        // The using disposes the in-memory certificate after Add, whether or not
                        // Add succeeds.
                        using var certificate = _factory.Create(options, index);
                        _userStore.Add(certificate);
                        done++;
                    }
                    catch (Exception exception)
                    {
                        // A failure is logged under the name the certificate would have had, and
                        // the loop moves on, so one bad item does not stop the batch.
                        errors.Report($"{UserCertificateFactory.CommonName(options, index)}: {exception.Message}");
                    }

                    progress.Report(done);
                }

                return done;
            });

            _log.Info($"{created} of {items.Count} certificate(s) created in {_userStore.StoreDisplayName}.");
            await RefreshCertificatesAsync();
        });
    }

    private async Task DeleteAsync(IReadOnlyList<UserCertificateRowViewModel> rows)
    {
        // Returns before the confirmation dialog, so no prompt is shown when there is nothing
        // deletable.
        if (rows.Count == 0)
        {
            _log.Info("Nothing to delete. Only certificates created by this tool can be deleted.");
            return;
        }

        // The confirmation is asked outside RunBusyAsync, so the busy flag is not yet set while
        // the dialog is open.
        if (!_dialogs.Confirm("Delete certificates?", $"{rows.Count} DEV user certificate(s) and their private keys will be deleted. This cannot be undone.", "Delete"))
        {
            return;
        }

        await RunBusyAsync("Deleting certificates", async () =>
        {
            IProgress<string> errors = new Progress<string>(_log.Error);

            var deleted = await Task.Run(() =>
            {
                var count = 0;

                foreach (var row in rows)
                {
                    try
                    {
                        // Only a true result counts as deleted. A thumbprint that is no longer in
                        // the store adds nothing and logs no error.
                        if (_userStore.Delete(row.Thumbprint))
                        {
                            count++;
                        }
                    }
                    catch (Exception exception)
                    {
                        errors.Report($"{row.CommonName}: {exception.Message}");
                    }
                }

                return count;
            });

            _log.Info($"{deleted} certificate(s) and keys deleted.");
            await RefreshCertificatesAsync();
        });
    }

    private int ExportSelected(string extension, Action<X509Certificate2, string> export, Func<UserCertificateRowViewModel, bool> canExport)
    {
        // Rows carry CertificateInfo rather than live certificates, which are disposed after each
        // refresh. The store is therefore read again below and matched by thumbprint.
        var rows = _selected.Where(canExport).ToList();

        if (rows.Count == 0)
        {
            _log.Info(extension == "pfx"
                ? "Select certificates with an exportable private key (create them with \"Exportable\")."
                : "Select certificates to export.");

            return 0;
        }

        // Runs on the UI thread without the busy guard. A cancelled folder picker returns 0, the
        // same as an empty selection.
        var folder = _filePicker.PickFolder($"Export {rows.Count} certificate(s) as .{extension}");

        if (folder is null)
        {
            return 0;
        }

        // Case-insensitive, so thumbprints stored in different letter case still match the store's
        // certificates.
        var thumbprints = rows.Select(row => row.Thumbprint).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var exported = 0;

        foreach (var certificate in _userStore.List(true))
        {
            // Every listed certificate is disposed, including the ones skipped by the continue.
            using (certificate)
            {
                if (!thumbprints.Contains(certificate.Thumbprint))
                {
                    continue;
                }

                // Builds the name from the sanitized simple name plus the first 8 thumbprint
                // characters. For example, "a/b" with thumbprint "ABCDEF12…" becomes
                // "a_b_ABCDEF12.cer", so equal names do not overwrite each other.
                var path = Path.Combine(folder, $"{SafeFileName(certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false))}_{certificate.Thumbprint[..8]}.{extension}");

                try
                {
                    export(certificate, path);
                    exported++;
                    _log.Info($"Exported {path}");
                }
                catch (Exception exception)
                {
                    // Errors are logged per file, and the loop continues with the remaining
                    // certificates.
                    _log.Error($"{path}: {exception.Message}");
                }
            }
        }

        return exported;
    }

    private void RefreshCaStatus()
    {
        RootCa.Update(_caStore.GetStatus(CaKind.Root));
        IssuingCa.Update(_caStore.GetStatus(CaKind.Issuing));
    }

    private async Task RefreshCertificatesAsync()
    {
        // Read before Task.Run, so the background work uses the value in effect when the refresh
        // started.
        var includeAll = ShowAllCertificates;
        IProgress<string> errors = new Progress<string>(_log.Error);

        var rows = await Task.Run(() =>
        {
            var certificates = _userStore.List(includeAll);

            try
            {
                return certificates
                    .Select(certificate =>
                    {
                        try
                        {
                            // A certificate that fails to convert is logged and becomes null. The
                            // OfType below then drops it, so one bad entry does not empty the
                            // list.
                            return CertificateInfo.From(certificate);
                        }
                        catch (Exception exception)
                        {
                            errors.Report($"Skipped certificate {certificate.Thumbprint}: {exception.Message}");
                            return null;
                        }
                    })
                    .OfType<CertificateInfo>()
                    .OrderByDescending(info => info.IsDevCertificate)
                    .ThenBy(info => info.CommonName, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
            }
            finally
            {
                // The finally disposes every listed certificate, including skipped ones, after
                // their data has been copied into CertificateInfo.
                certificates.ForEach(certificate => certificate.Dispose());
            }
        });

        // After the await, this runs on the captured context, so the observable collection is
        // changed there rather than on the pool thread.
        Certificates.Clear();

        foreach (var row in rows)
        {
            Certificates.Add(new UserCertificateRowViewModel(row));
        }

        var devCount = rows.Count(info => info.IsDevCertificate);
        // Counts DEV rows whose validity is Valid. Rows for expired or not-yet-valid certificates
        // count toward devCount only.
        var devValid = rows.Count(info => info.IsDevCertificate && info.Validity == CertificateValidity.Valid);

        // When all certificates are shown, the summary also gives the total. When only DEV
        // certificates are shown, the total would equal devCount, so it is omitted.
        CertificateSummary = includeAll
            ? $"{rows.Count} certificate(s) in {_userStore.StoreDisplayName}, {devCount} created by this tool ({devValid} valid)"
            : $"{devCount} DEV certificate(s) in {_userStore.StoreDisplayName} ({devValid} valid)";
    }

    private async Task RunBusyAsync(string status, Func<Task> action)
    {
        // A call made while busy is dropped, not queued, so the caller's command simply does
        // nothing.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        StatusText = $"{status}...";

        try
        {
            await action();
        }
        catch (Exception exception)
        {
            // Exceptions are reduced to a log entry. The finally block still clears the busy flag
            // and resets the status text.
            _log.Error(exception.Message);
        }
        finally
        {
            IsBusy = false;
            StatusText = "Ready";
        }
    }

    private static string SafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();

        // Replaces characters that are invalid in file names, plus '#', with '_', and then trims
        // surrounding whitespace from the result.
        return new string(name.Select(c => invalid.Contains(c) || c == '#' ? '_' : c).ToArray()).Trim();
    }
}
