namespace DevCertManager.Services.UI;

/// <summary>Abstracts the native file/folder pickers so the certificate handler is testable.</summary>
internal interface IFilePicker
{
    /// <summary>Returns the chosen file path, or <c>null</c> if cancelled.</summary>
    string? SaveFile(string title, string filter, string defaultFileName);

    /// <summary>Returns the chosen folder path, or <c>null</c> if cancelled.</summary>
    string? PickFolder(string title);
}
