/*
 * Bundles a layout's canvas settings, optional JMRI connection details and all seven element
 * collections into one object for an editor. Without overrides, a new instance describes an
 * HO-scale canvas of 2000 by 1500 with a 20-unit grid and snapping on.
 */
using System;
using System.Collections.Generic;

namespace NorraTia.Application.DTOs.Layouts;

public class LayoutEditorDto
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string Scale { get; set; } = "HO";
    public int CanvasWidth { get; set; } = 2000;
    public int CanvasHeight { get; set; } = 1500;
    public int GridSize { get; set; } = 20;
    public bool SnapToGrid { get; set; } = true;
    public string? BackgroundColor { get; set; }
    public string? BackgroundImage { get; set; }
    /// <summary>
    /// JmriHost and JmriPort are nullable and are not tied to HasJMRI by this type.
    /// </summary>
    public bool HasJMRI { get; set; }
    public string? JmriHost { get; set; }
    public int? JmriPort { get; set; }
    /// <summary>
    /// All element lists start empty, so TotalElements can sum their counts on a new instance
    /// without null checks.
    /// </summary>
    public List<LayoutTurnoutDto> Turnouts { get; set; } = new();
    public List<LayoutSignalHeadDto> SignalHeads { get; set; } = new();
    public List<LayoutSignalMastDto> SignalMasts { get; set; } = new();
    public List<LayoutSensorDto> Sensors { get; set; } = new();
    public List<LayoutLightDto> Lights { get; set; } = new();
    public List<LayoutRouteDto> Routes { get; set; } = new();
    public List<LayoutTrackSegmentDto> TrackSegments { get; set; } = new();
    /// <summary>
    /// Recomputed on every read from the seven list counts; for example 4 turnouts, 2 sensors and
    /// 10 track segments give 16. A list set to null makes this throw.
    /// </summary>
    public int TotalElements => Turnouts.Count + SignalHeads.Count + SignalMasts.Count + Sensors.Count + Lights.Count + Routes.Count + TrackSegments.Count;
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public DateTime? LastEditedAt { get; set; }
}
