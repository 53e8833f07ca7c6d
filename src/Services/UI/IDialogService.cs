using DevCertManager.Services.UserCerts;

namespace DevCertManager.Services.UI;

/// <summary>
/// Abstracts the user-interaction surface of the app (dialogs, clipboard) so MVVM
/// view-models can be unit-tested without spinning up a WPF <c>Window</c>.
/// </summary>
internal interface IDialogService
{
    /// <summary>Shows the Create Certificates panel/dialog and returns the chosen options, or <c>null</c> if cancelled.</summary>
    CertificateOptions? ShowCreateCertificates(string defaultName);

    /// <summary>Shows a two-button confirm prompt; <c>true</c> if the user picked the primary action.</summary>
    bool Confirm(string title, string message, string confirmButtonText);

    /// <summary>Sets the Windows clipboard to the supplied text.</summary>
    void CopyToClipboard(string text);

    /// <summary>Opens the per-user certificate manager (<c>certmgr.msc</c>).</summary>
    void OpenCertificateManager();
}
