using System.Threading.Tasks;

namespace NorraTia.App.Services;

/// <summary>
/// Bridges services and view-models to the native tray icon so they don't have to reach into
/// <c>TrayIcon.GetIcons</c> / window instances directly. Implemented in the DI composition root.
/// </summary>
public interface ITrayHost
{
    /// <summary>Restore and activate the main window.</summary>
    void ShowMainWindow();

    /// <summary>Leave the desktop app (engine stop option lives in the view-model).</summary>
    void QuitApplication();
}

/// <summary>Blocking native user alerts shown from the tray menu.</summary>
public interface ITrayInteraction
{
    /// <summary>
    /// True when the user confirms.
    /// </summary>
    Task<bool> ConfirmAsync(string title, string message);

    /// <summary>
    /// Informational only, with no answer returned.
    /// </summary>
    Task ReportAsync(string title, string message);
}
