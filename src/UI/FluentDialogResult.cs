using System.Windows;
using System.Windows.Controls;

namespace DevCertManager.UI;

/// <summary>Result returned by the Fluent 2 dialog kit.</summary>
internal enum FluentDialogResult
{
    /// <summary>User closed the dialog without choosing a button.</summary>
    None,

    /// <summary>User clicked the primary call-to-action button.</summary>
    Primary,

    /// <summary>User clicked the secondary button.</summary>
    Secondary
}
