namespace DevCertManager.UI;

/// <summary>The program's name and version as shown to the user.</summary>
internal static class ApplicationVersion
{
    /// <summary>The main window's title, e.g. "DevCertManager 1.0.0".</summary>
    public static string WindowTitle
    {
        get
        {
            var name = typeof(ApplicationVersion).Assembly.GetName();
            return $"{name.Name} {name.Version?.ToString(3)}";
        }
    }
}
