/*
 * Describes one light on a layout, named by a required system name and an optional user name, and
 * holds its state, intensity range, optional sensor control and canvas position.
 */
using System;

namespace NorraTia.Application.DTOs.Layouts;

public class LayoutLightDto
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; set; }
    public string SystemName { get; set; } = string.Empty;
    public string? UserName { get; set; }
    public string? Comment { get; set; }
    /// <summary>
    /// Type and states are plain strings that default to an on/off light starting and resting Off;
    /// nothing here limits them to a fixed set.
    /// </summary>
    public string LightType { get; set; } = "OnOff";
    public string CurrentState { get; set; } = "Off";
    public string DefaultState { get; set; } = "Off";
    /// <summary>
    /// Intensity and transition values are nullable ints, and this type enforces no range between
    /// minimum and maximum.
    /// </summary>
    public int? CurrentIntensity { get; set; }
    public int? MinIntensity { get; set; }
    public int? MaxIntensity { get; set; }
    public int? TransitionTime { get; set; }
    public bool IsControlled { get; set; }
    public Guid? ControlSensorId { get; set; }
    public string? ControlSensorState { get; set; }
    /// <summary>
    /// Position is nullable, so a light may exist without a place on the canvas.
    /// </summary>
    public decimal? X { get; set; }
    public decimal? Y { get; set; }
    public string? JmriImportId { get; set; }
    public string? Metadata { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
