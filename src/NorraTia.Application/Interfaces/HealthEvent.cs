/*
 * Records one health event with severity, message, category and optional details and source; each
 * new instance gets a fresh Id and the current UTC time.
 */
using System;

namespace NorraTia.Application.Interfaces;

public class HealthEvent
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime OccurredAt { get; set; } = DateTime.UtcNow;
    public HealthEventSeverity Severity { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? Details { get; set; }
    public string Category { get; set; } = "System"; // e.g., "Data", "Network", "Auth"
    public string? Source { get; set; } // e.g. "NpcProcessor", "SensorAlertHandler"

    public string TimeAgo
    {
        get
        {
            // Elapsed time is measured against UTC, so OccurredAt is expected in UTC; each unit is
            // truncated, e.g. 90 seconds gives 1.5 minutes, shown as "1m ago".
            var diff = DateTime.UtcNow - OccurredAt;
            if (diff.TotalSeconds < 60) return $"{(int)diff.TotalSeconds}s ago";
            if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes}m ago";
            if (diff.TotalHours < 24) return $"{(int)diff.TotalHours}h ago";
            if (diff.TotalDays < 7) return $"{(int)diff.TotalDays}d ago";
            // From seven days on, only month and day are shown, in the current culture.
            return OccurredAt.ToString("MMM d");
        }
    }
}
