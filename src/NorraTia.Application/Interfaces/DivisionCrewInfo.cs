using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// One crew on the division's call board: who it is and how close it is to
/// its operating limits.
/// </summary>
public record DivisionCrewInfo
{
    /// <summary>Stable crew identifier.</summary>
    public string CrewId { get; init; } = string.Empty;

    /// <summary>
    /// Display name; CrewId is the identifier to match crews on.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Role discipline.</summary>
    public NpcRole Craft { get; init; }

    /// <summary>Hours rested since the last tie-up.</summary>
    public double HoursRestedSinceLastTie { get; init; }

    /// <summary>Hours on duty if called now.</summary>
    public double HoursOnDutyIfCalledNow { get; init; }

    /// <summary>True when the crew is marked up on the board.</summary>
    public bool IsMarkedUp { get; init; } = true;

    /// <summary>True when the rested hours are not negative.</summary>
    public bool IsRested => HoursRestedSinceLastTie >= 0;
}
