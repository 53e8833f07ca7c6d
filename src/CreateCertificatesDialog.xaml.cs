using System.Windows;

namespace DevCertManager;

/// <summary>
/// Dialog for creating certificates; "Create" answers <see langword="true"/>.
/// </summary>
public partial class CreateCertificatesDialog : Window
{
    /// <summary>A new dialog.</summary>
    public CreateCertificatesDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Setting DialogResult also closes a dialog shown with ShowDialog.
    /// </summary>
    private void OnCreate(object sender, RoutedEventArgs e) => DialogResult = true;
}
