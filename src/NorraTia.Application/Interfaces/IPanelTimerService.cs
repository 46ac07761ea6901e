/*
 * Timer data types for panels. TimerRegistration is the input form, with nullable delay and repeat
 * limits and two action lists that may be null. TimerDefinition has the same fields as plain ints,
 * which default to 0, and it initializes all three action lists. TimerState is a point-in-time
 * view of one timer, TimerEvent records one timer occurrence, and TimerActionResult reports
 * success or failure.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

public class TimerRegistration
{
    public string Name { get; init; } = string.Empty;
    public TimerMode Mode { get; init; }
    public int DurationMs { get; init; }
    /// <summary>
    /// These limits are nullable so that "not given" can be told apart from 0.
    /// </summary>
    public int? MinDelayMs { get; init; }
    public int? MaxDelayMs { get; init; }
    public int? MaxRepeats { get; init; }
    public bool AutoStart { get; init; }
    public List<PanelBoundAction> OnExpiryActions { get; init; } = new();
    /// <summary>
    /// Unlike OnExpiryActions, these two lists have no initializer and are null when omitted.
    /// </summary>
    public List<PanelBoundAction> OnStartActions { get; init; }
    public List<PanelBoundAction> OnCancelActions { get; init; }
}

public class TimerDefinition
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = string.Empty;
    public TimerMode Mode { get; init; }
    public int DurationMs { get; init; }
    public int MinDelayMs { get; init; }
    public int MaxDelayMs { get; init; }
    public int MaxRepeats { get; init; }
    public bool AutoStart { get; init; }
    public List<PanelBoundAction> OnExpiryActions { get; init; } = new();
    /// <summary>
    /// All three action lists start empty here, so a definition never holds null lists unless one
    /// is assigned explicitly.
    /// </summary>
    public List<PanelBoundAction> OnStartActions { get; init; } = new();
    public List<PanelBoundAction> OnCancelActions { get; init; } = new();
}

public class TimerState
{
    public string TimerName { get; init; } = string.Empty;
    public TimerMode Mode { get; init; }
    public bool IsRunning { get; init; }
    public TimeSpan RemainingTime { get; init; }
    public TimeSpan TotalDuration { get; init; }
    public int FireCount { get; init; }
    /// <summary>
    /// MaxRepeats stays nullable in the state, so a missing limit can be reported as such.
    /// </summary>
    public int? MaxRepeats { get; init; }
    public DateTime? StartedAtUtc { get; init; }
    public DateTime? LastFiredAtUtc { get; init; }
}

public class TimerActionResult
{
    public bool Success { get; init; }
    public string ErrorMessage { get; init; }

    /// <summary>
    /// Ok leaves ErrorMessage null, and Fail sets Success to false and stores the given message.
    /// </summary>
    public static TimerActionResult Ok() => new() { Success = true };
    public static TimerActionResult Fail(string error) => new() { Success = false, ErrorMessage = error };
}

public class TimerEvent
{
    public string TimerName { get; init; } = string.Empty;
    public TimerEventType EventType { get; init; }
    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
    public int FireCount { get; init; }
}
