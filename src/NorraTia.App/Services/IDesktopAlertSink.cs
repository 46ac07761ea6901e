using System.Collections.Generic;

namespace NorraTia.App.Services;

/// <summary>
/// Workstation-level user alert sink. Replaces the toast overlay and the Notifications menu: the window
/// renderer is budgeted to JPEG-decode + blit and must not animate/paint persistent OS surfaces, so
/// alerts live in the notification area instead.
/// The local desktop server (<c>RailCommand.DesktopServer</c>) forwards engine <c>UserAlert</c>s into
/// <see cref="Publish"/>; loading and in-app dialogs use the same contract.
/// </summary>
public interface IDesktopAlertSink
{
    /// <summary>Alerts that should appear in the tray context menu (newest last).</summary>
    IReadOnlyList<TrayNotification> Active { get; }

    /// <summary>A new alert was published or the active list changed (acknowledge/clear).</summary>
    event System.EventHandler? Changed;

    /// <summary>Publish an alert to the tray menu.</summary>
    void Publish(TrayNotification notification);

    /// <summary>Drop every active alert (tray "clear all").</summary>
    void Clear();
}
