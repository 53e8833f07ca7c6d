namespace DevCertManager.Services.Common;

/// <summary>
/// Timestamped lines forwarded to the log panel.
/// </summary>
internal sealed class OperationLog(IProgress<string> progress)
{
    /// <summary>
    /// Only the time of day is logged; the log panel is assumed to cover a single session.
    /// </summary>
    public void Info(string message) => progress.Report($"{DateTime.Now:HH:mm:ss}  {message}");

    public void Error(string message) => progress.Report($"{DateTime.Now:HH:mm:ss}  ERROR: {message}");
}
