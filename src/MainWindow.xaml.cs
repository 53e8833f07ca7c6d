/*
 * Builds the main window around the embedded DEV CA: one loaded authority and the current user
 * info are shared by every service handed to the view model, which becomes the DataContext and is
 * refreshed once the window has loaded. If the CA cannot be loaded, an error dialog is shown and
 * the window closes itself on Loaded without any view model. The authority is disposed when the
 * window closes. The remaining handlers pass the grid selection to the view model and collapse or
 * expand the log panel, keeping the user's row split across toggles.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DevCertManager.Services.Ca;
using DevCertManager.Services.Common;
using DevCertManager.Services.UI;
using DevCertManager.Services.UserCerts;
using DevCertManager.UI;
using DevCertManager.ViewModels;

namespace DevCertManager;

/// <summary>
/// Main window: grid with user certificates and a collapsible activity log.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Stays null when the CA fails to load, which is why the selection handler checks it before
    /// use.
    /// </summary>
    private readonly MainViewModel _viewModel;
    private bool _isLogExpanded;
    /// <summary>
    /// Default split of 3:1 used when the log is expanded before it has ever been collapsed, giving
    /// the certificate grid three quarters of the space.
    /// </summary>
    private GridLength _expandedCertificatesHeight = new(3, GridUnitType.Star);
    private GridLength _expandedLogHeight = new(1, GridUnitType.Star);

    /// <summary>Creates and wires the window.</summary>
    public MainWindow()
    {
        InitializeComponent();
        Title = ApplicationVersion.WindowTitle;

        DevCertificateAuthority authority;
        try
        {
            authority = DevCertificateAuthority.LoadEmbedded();
        }
        catch (Exception exception)
        {
            FluentDialog.Show("DEV CA could not be loaded",
                $"The embedded DEV CA could not be loaded:\n\n{exception.Message}", closeButtonText: "Close");
            // Closing is deferred until Loaded, and the return leaves the view model unset with no
            // refresh handler attached.
            Loaded += (_, _) => Close();
            return;
        }

        CurrentUserInfo userInfo = CurrentUserInfo.Load();

        _viewModel = new MainViewModel(
            authority,
            new CaStoreService(authority),
            new UserCertificateStoreService(),
            new UserCertificateFactory(authority, userInfo),
            new CertificateExporter(authority),
            userInfo,
            new FilePicker(),
            new DialogService());
        DataContext = _viewModel;

        ((INotifyCollectionChanged)LogList.Items).CollectionChanged += OnLogChanged;
        // The first refresh runs only after the window is loaded.
        Loaded += async (_, _) => await _viewModel.RefreshCommand.ExecuteAsync(null);
        // The authority lives as long as the window because every service built above holds it.
        Closed += (_, _) => authority.Dispose();
    }

    private void OnCertificateSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.SetSelection(CertificateGrid.SelectedItems.OfType<UserCertificateRowViewModel>());
        }
    }

    private void OnLogChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Add)
        {
            ScrollLogToEnd();
        }
    }

    private void ScrollLogToEnd()
    {
        if (LogList.Items.Count > 0)
        {
            // The index ^1 is the last item, so the newest log entry becomes visible.
            LogList.ScrollIntoView(LogList.Items[^1]);
        }
    }

    private void OnLogHeaderClick(object sender, MouseButtonEventArgs e) => SetLogExpanded(!_isLogExpanded);

    private void OnLogToggleClick(object sender, RoutedEventArgs e) => SetLogExpanded(!_isLogExpanded);

    private void SetLogExpanded(bool expanded)
    {
        _isLogExpanded = expanded;
        Visibility logVisibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        LogList.Visibility = logVisibility;
        LogSplitter.Visibility = logVisibility;
        // Hidden rather than Collapsed keeps the text's layout space, so the header strip keeps
        // its height.
        LastLogLineText.Visibility = expanded ? Visibility.Hidden : Visibility.Visible;

        const string CollapseGlyph = "\uE70E"; // ChevronUp: click to hide the log.
        const string ExpandGlyph = "\uE70D"; // ChevronDown: click to show the log.
        LogToggleGlyph.Text = expanded ? CollapseGlyph : ExpandGlyph;
        string toggleName = expanded ? "Hide log" : "Show log";
        LogToggleButton.ToolTip = toggleName;
        AutomationProperties.SetName(LogToggleButton, toggleName);

        if (expanded)
        {
            // Restore the split that was in effect before collapsing.
            CertificatesRow.Height = _expandedCertificatesHeight;
            LogRow.Height = _expandedLogHeight;
            // The minimum applies only while expanded and is reset to 0 on collapse so the Auto
            // row can shrink to the header.
            LogRow.MinHeight = 160;
            // Scrolling is queued at Loaded priority so it runs after the just-shown list has been
            // laid out.
            Dispatcher.BeginInvoke(new Action(ScrollLogToEnd), DispatcherPriority.Loaded);
        }
        else
        {
            // Remember how the user split the space, take the grid and collapse the log panel to its header strip.
            _expandedCertificatesHeight = CertificatesRow.Height;
            _expandedLogHeight = LogRow.Height;
            CertificatesRow.Height = new GridLength(1, GridUnitType.Star);
            LogRow.Height = GridLength.Auto;
            LogRow.MinHeight = 0;
        }
    }
}
