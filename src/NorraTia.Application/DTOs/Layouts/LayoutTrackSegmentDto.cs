/*
 * Describes one track piece running from a start to an end point on the canvas, with optional
 * curve data, links to neighbouring pieces, an optional block, and drawing style.
 */
using System;

namespace NorraTia.Application.DTOs.Layouts;

public class LayoutTrackSegmentDto
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string TrackType { get; set; } = "Straight";
    public decimal StartX { get; set; }
    public decimal StartY { get; set; }
    public decimal EndX { get; set; }
    public decimal EndY { get; set; }
    /// <summary>
    /// Curve radius and angle are nullable; the default type is Straight, where they can stay
    /// unset.
    /// </summary>
    public decimal? CurveRadius { get; set; }
    public decimal? CurveAngle { get; set; }
    /// <summary>
    /// Start and end connection ids are optional, so a segment may have an unconnected end.
    /// </summary>
    public Guid? StartConnectionId { get; set; }
    public Guid? EndConnectionId { get; set; }
    public Guid? BlockId { get; set; }
    public string? BlockName { get; set; }
    public decimal? LengthFeet { get; set; }
    public decimal? GradientPercent { get; set; }
    public bool IsMainline { get; set; }
    public bool IsElectrified { get; set; }
    public string? Color { get; set; }
    /// <summary>
    /// StrokeWidth defaults to 4 and Hidden to false, so a new segment is visible unless changed.
    /// </summary>
    public decimal StrokeWidth { get; set; } = 4;
    public bool Hidden { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
