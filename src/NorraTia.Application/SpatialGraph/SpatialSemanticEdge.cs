/*
 * Describes one spatial graph edge between two endpoints, each a node id with optional port, plus
 * transport, track and geometry details, an ordered point path, a binding and evidence ids.
 */
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.SpatialGraph;

public sealed record SpatialSemanticEdge
{
    public required string Id { get; init; }
    public required SpatialEdgeEndpoint Source { get; init; }
    public required SpatialEdgeEndpoint Target { get; init; }
    public TransportMode TransportMode { get; init; }
    public string? TrackClass { get; init; }
    public string? GeometryType { get; init; }
    public string? GeometryJson { get; init; }
    public int? LengthMm { get; init; }
    public int? MaxSpeedMph { get; init; }
    /// <summary>
    /// Defaults to true, so an edge built without setting this flag reads as two-way.
    /// </summary>
    public bool IsBidirectional { get; init; } = true;
    /// <summary>
    /// Path, Binding and EvidenceIds start as empty instances, never null unless set so.
    /// </summary>
    public List<SpatialPathPoint> Path { get; init; } = [];
    public SpatialGraphBinding Binding { get; init; } = new();
    public List<string> EvidenceIds { get; init; } = [];
}

public sealed record SpatialEdgeEndpoint
{
    public required string NodeId { get; init; }
    public string? PortName { get; init; }
}
