/*
 * Describes a route on a layout with its active and locked flags, an optional control sensor, and
 * usage counters.
 */
using System;

namespace NorraTia.Application.DTOs.Layouts;

public class LayoutRouteDto
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; set; }
    public string SystemName { get; set; } = string.Empty;
    public string? UserName { get; set; }
    public string? Comment { get; set; }
    public bool IsActive { get; set; }
    public bool IsLocked { get; set; }
    /// <summary>
    /// Turnout, sensor and signal settings are nullable strings whose format this type does not
    /// parse.
    /// </summary>
    public string? TurnoutSettings { get; set; }
    public string? SensorSettings { get; set; }
    public string? SignalSettings { get; set; }
    public Guid? ControlSensorId { get; set; }
    public string? ControlSensorName { get; set; }
    public string? ActivationSound { get; set; }
    /// <summary>
    /// LockDuration and ActivationCount are non-nullable ints that start at zero, while
    /// LastActivated stays null until set.
    /// </summary>
    public int LockDuration { get; set; }
    public int ActivationCount { get; set; }
    public DateTime? LastActivated { get; set; }
    public string? JmriImportId { get; set; }
    public string? Metadata { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
