/*
 * Carries the input for adding a graph edge from a source node to a target node within a layout,
 * and its handler returns a Guid; geometry defaults to "Straight" and track class to "Main" when
 * not set.
 */
using System.ComponentModel.DataAnnotations;

namespace NorraTia.Application.Commands.RailCommand;

public class AddGraphEdgeCommand : SharedKernel.ICommand<Guid>
{
    public Guid LayoutId { get; set; }
    public Guid SourceNodeId { get; set; }
    public Guid TargetNodeId { get; set; }
    public string GeometryType { get; set; } = "Straight";
    public decimal? RadiusMm { get; set; }
    public decimal? ArcAngleDeg { get; set; }
    public decimal? GradePct { get; set; }
    public string? GeometryJson { get; set; }
    public string TrackClass { get; set; } = "Main";
    public int? MaxSpeedMph { get; set; }
}
