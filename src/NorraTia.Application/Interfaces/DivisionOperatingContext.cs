using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// The operating state of a division: the crew board, the current lineup,
/// active delays, and the operating envelope (work-day and rest-period limits).
/// </summary>
public record DivisionOperatingContext
{
    /// <summary>
    /// Init-only record, so a changed state is produced with a with-expression rather than by
    /// mutation.
    /// </summary>
    public Guid LayoutId { get; init; }
    public string DivisionName { get; init; } = string.Empty;

    /// <summary>Layout era.</summary>
    public RailroadEra Era { get; init; }

    /// <summary>Current in-game time.</summary>
    public DateTime GameTime { get; init; }

    /// <summary>
    /// Null when no weather is set for the division.
    /// </summary>
    public string? Weather { get; init; }

    // ---- Operating envelope -------------------------------------------------

    /// <summary>Maximum hours a crew may be on duty (12).</summary>
    public int MaxOnDutyHours { get; init; } = 12;

    /// <summary>Minimum consecutive hours off duty before potential calling (10).</summary>
    public int MinRestHours { get; init; } = 10;

    // ---- Crew board ---------------------------------------------------------

    public List<DivisionCrewInfo> Crews { get; init; } = new();

    // ---- Lineup -------------------------------------------------------------

    /// <summary>The division's lineup of trains.</summary>
    public List<LineupTrainInfo> Lineup { get; init; } = new();

    // ---- Delays -------------------------------------------------------------

    /// <summary>Delays reported but not yet resolved.</summary>
    public List<DelayReport> ActiveDelays { get; init; } = new();
}
