/*
 * Describes a named point on a layout, optionally tied to a block and a station, with an optional
 * scheduled time and a minimum crew rest.
 */
using System;

namespace NorraTia.Application.DTOs.Crew;

public class CrewChangePointDto
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public string PublicId { get; set; } = string.Empty;

    public Guid LayoutId { get; set; }
    public Guid? BlockId { get; set; }

    public string Name { get; set; } = string.Empty;
    public string? StationName { get; set; }

    public TimeOnly? ScheduledTime { get; set; }
    /// <summary>
    /// Defaults to 480 minutes, which is eight hours, when unset.
    /// </summary>
    public int MinCrewRestMinutes { get; set; } = 480;

    public bool IsEnabled { get; set; } = true;

    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
