namespace NorraTia.App.Services;

/// <summary>Notice severity, ordered loosest to loudest.</summary>
public enum TrayNotificationSeverity
{
    /// <summary>
    /// Sorting depends on the numeric order of these members, so reordering them changes which
    /// notice comes first.
    /// </summary>
    Info,
    Warning,
    Alert,
    Critical,
}

/// <summary>One advisory line about the runtime.</summary>
public sealed record TrayNotification(TrayNotificationSeverity Severity, string Text);

/// <summary>
/// The advisory notification feed built from a <see cref="TrayStatus"/>.
/// </summary>
public static class TrayNotificationFeed
{
    /// <summary>
    /// The list is rebuilt from scratch on each call. An Online or Unknown engine with no briefcase
    /// label yields an empty list.
    /// </summary>
    public static IReadOnlyList<TrayNotification> Build(TrayStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        var items = new List<TrayNotification>();

        switch (status.Engine)
        {
            case EngineHealth.Offline:
                items.Add(new(TrayNotificationSeverity.Alert,
                    "Engine offline — live operate surfaces are unavailable."));
                break;
            case EngineHealth.Degraded:
                items.Add(new(TrayNotificationSeverity.Warning,
                    "Engine degraded — live data may be stale."));
                break;
            case EngineHealth.NoHardware:
                items.Add(new(TrayNotificationSeverity.Warning,
                    "No hardware bound — running in soft mode."));
                break;
        }

        // The property pattern rejects both a null and an empty label, so neither adds a line.
        if (status.OfflineBriefcaseLabel is { Length: > 0 } label)
        {
            items.Add(new(TrayNotificationSeverity.Warning,
                $"Operating offline from briefcase: {label}."));
        }

        // Loudest first; OrderByDescending is stable, so ties keep source order.
        return items.OrderByDescending(n => n.Severity).ToList();
    }

    /// <summary>Roll-up badge: the count of advisory lines. 0 → no badge at all.</summary>
    public static int BadgeCount(TrayStatus status) => Build(status).Count;
}
