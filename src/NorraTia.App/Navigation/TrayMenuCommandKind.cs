namespace NorraTia.App.Navigation;

/// <summary>
/// What a tray menu row does when chosen.
/// </summary>
public enum TrayMenuCommandKind
{
    /// <summary>Disabled status row — no action.</summary>
    Header,

    /// <summary>Reopen the main window.</summary>
    Open,

    /// <summary>Restart (or start) the RPP / QuickTrack engine process.</summary>
    RestartEngine,

    /// <summary>Dismiss/acknowledge a notification.</summary>
    Notification,

    /// <summary>Leave the application (after confirmation).</summary>
    Quit,
}
