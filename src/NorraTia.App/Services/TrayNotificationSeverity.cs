namespace NorraTia.App.Services;

/// <summary>Severity of an alert shown in the tray menu.</summary>
public enum TrayNotificationSeverity
{
    /// <summary>
    /// Declared from least to most severe.
    /// </summary>
    Info,
    Warning,
    Alert,
}
