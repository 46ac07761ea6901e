/*
 * Describes a sensor on a layout, defaulting to an occupancy sensor whose current state is Unknown
 * and default state Inactive.
 */
using System;

namespace NorraTia.Application.DTOs.Layouts;

public class LayoutSensorDto
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; set; }
    public string SystemName { get; set; } = string.Empty;
    public string? UserName { get; set; }
    public string? Comment { get; set; }
    public string SensorType { get; set; } = "Occupancy";
    public string CurrentState { get; set; } = "Unknown";
    public string DefaultState { get; set; } = "Inactive";
    /// <summary>
    /// Inverted is only a flag; this type does not flip any state itself.
    /// </summary>
    public bool Inverted { get; set; }
    public int? DebounceTime { get; set; }
    /// <summary>
    /// BlockId and BlockName are both optional and are set independently of each other.
    /// </summary>
    public Guid? BlockId { get; set; }
    public string? BlockName { get; set; }
    public decimal? X { get; set; }
    public decimal? Y { get; set; }
    public string? JmriImportId { get; set; }
    public string? Metadata { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
