/*
 * Connects the UI's dialog requests to WPF windows, message dialogs, the clipboard, the shell and
 * the common file dialogs. Each method shows its dialog modally and turns a cancel into null or
 * false.
 */
using DevCertManager.Services.UserCerts;
using DevCertManager.UI;
using DevCertManager.ViewModels;
using Microsoft.Win32;

namespace DevCertManager.Services.UI;

/// <summary>
/// The production implementation of the dialog port; every dialog the UI can open passes through
/// here.
/// </summary>
internal sealed class DialogService : IDialogService
{
    public CertificateOptions? ShowCreateCertificates(string defaultName)
    {
        var viewModel = new CreateCertificatesViewModel(defaultName);
        var dialog = new CreateCertificatesDialog
        {
            DataContext = viewModel,
            Owner = System.Windows.Application.Current.MainWindow,
        };
        // ShowDialog returns a nullable bool, so options are built only on an explicit true, and
        // closing or cancelling yields null.
        return dialog.ShowDialog() == true ? viewModel.ToOptions() : null;
    }

    /// <summary>
    /// Only the primary button counts as consent, and any other result is false.
    /// </summary>
    public bool Confirm(string title, string message, string confirmButtonText) =>
        FluentDialog.Show(title, message, confirmButtonText, null, "Cancel")
            == FluentDialogResult.Primary;

    public void CopyToClipboard(string text) => System.Windows.Clipboard.SetText(text);

    /// <summary>
    /// UseShellExecute lets the shell open the .msc file with its registered handler, since it is
    /// not an executable.
    /// </summary>
    public void OpenCertificateManager() =>
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo("certmgr.msc") { UseShellExecute = true });
}

/// <summary>
/// File picking via the Common Item Dialogs, never a hand-rolled browser.
/// </summary>
internal sealed class FilePicker : IFilePicker
{
    public string? SaveFile(string title, string filter, string defaultFileName)
    {
        var dialog = new SaveFileDialog
        {
            Title = title,
            Filter = filter,
            FileName = defaultFileName,
            OverwritePrompt = true,
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? PickFolder(string title)
    {
        // Returns the chosen folder path, or null when the dialog is cancelled.
        var dialog = new OpenFolderDialog { Title = title };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }
}
