using System.Windows;

namespace DevCertManager.UI;

/// <summary>The application's palette: WPF's Fluent theme, following the system's light or dark mode.</summary>
internal static class ApplicationTheme
{
    /// <summary>Applies the palette to the running application; call before any window loads.</summary>
    public static void Apply()
    {
        // ThemeMode is still marked experimental by WPF.
#pragma warning disable WPF0001
        Application.Current.ThemeMode = ThemeMode.System;
#pragma warning restore WPF0001
    }
}
