using CommunityToolkit.Mvvm.ComponentModel;
using DevCertManager.Services.Ca;

namespace DevCertManager.ViewModels;

/// <summary>
/// Status tile for a CA (production trust root or DEV signing CA).
/// </summary>
internal sealed partial class CaStatusViewModel : ObservableObject
{
    /// <summary>A tile for the given CA.</summary>
    public CaStatusViewModel(CaKind kind, string title)
    {
        Kind = kind;
        Title = title;
        // Fields start out non-null, so bindings show "Unknown" and blanks until the first Update.
        _statusText = "Unknown";
        _store = string.Empty;
        _subject = string.Empty;
        _thumbprint = string.Empty;
        _validity = string.Empty;
        _foreignText = string.Empty;
    }

    /// <summary>Which CA the tile shows.</summary>
    public CaKind Kind { get; }

    /// <summary>Title shown on the tile.</summary>
    public string Title { get; }

    /// <summary>Updates the tile from the collected status.</summary>
    public void Update(CaStatus status)
    {
        IsInstalled = status.IsInstalled;
        // Foreign certificates are those whose thumbprints differ from the expected one; any count
        // above zero raises the warning.
        HasForeign = status.ForeignThumbprints.Count > 0;
        StatusText = status.IsInstalled ? "Installed" : "Not installed";
        Store = status.StoreDisplayName;
        Subject = status.Expected.Subject;
        Thumbprint = status.Expected.Thumbprint;
        // Dates are formatted as yyyy-MM-dd, so the range reads the same in every culture, e.g.
        // "2024-01-01 – 2034-01-01".
        Validity = $"{status.Expected.NotBefore:yyyy-MM-dd} – {status.Expected.NotAfter:yyyy-MM-dd}";
        // An empty string clears the warning text when the store holds only the expected
        // certificate.
        ForeignText = HasForeign
            ? $"{status.ForeignThumbprints.Count} other certificate(s) with this name in the store (old generation or manual script): {string.Join(", ", status.ForeignThumbprints)}"
            : string.Empty;
    }

    [ObservableProperty]
    private bool _isInstalled;

    [ObservableProperty]
    private bool _hasForeign;

    [ObservableProperty]
    private string _statusText;

    [ObservableProperty]
    private string _store;

    [ObservableProperty]
    private string _subject;

    [ObservableProperty]
    private string _thumbprint;

    [ObservableProperty]
    private string _validity;

    [ObservableProperty]
    private string _foreignText;
}
