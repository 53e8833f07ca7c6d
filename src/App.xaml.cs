using System.Windows;
using DevCertManager.UI;

namespace DevCertManager;

/// <summary>
/// WPF application; opens the main window on startup.
/// </summary>
public partial class App : Application
{
    private void OnStartup(object sender, StartupEventArgs startupEventArgs)
    {
        // Apply the palette before the window and its styles load.
        ApplicationTheme.Apply();
        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}
