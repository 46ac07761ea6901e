/*
 * Data records describing a spatial graph: semantic nodes, placed symbols and the coordinate
 * spaces they sit in. Nodes and symbols share the same embedding, binding, port, internal-route
 * and evidence-id shape, and symbols add layout and control attributes typed by the rail command
 * enums.
 */
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.SpatialGraph;

public sealed record SpatialSemanticNode
{
    public required string Id { get; init; }
    public required string Kind { get; init; }
    public required string Name { get; init; }
    public GraphNodeType? NodeType { get; init; }
    public SpatialEmbedding? Embedding { get; init; }
    /// <summary>
    /// Binding starts as a fresh instance, so readers get a non-null value unless an initialiser
    /// assigns null.
    /// </summary>
    public SpatialGraphBinding Binding { get; init; } = new();
    /// <summary>
    /// Lists start empty rather than null. Record equality compares them by reference, so nodes
    /// with equal contents but separate lists are unequal.
    /// </summary>
    public List<SpatialGraphPort> Ports { get; init; } = [];
    public List<SpatialGraphInternalRoute> InternalRoutes { get; init; } = [];
    public List<string> EvidenceIds { get; init; } = [];
}

public sealed record SpatialGraphSymbol
{
    public required string Id { get; init; }
    public required string Kind { get; init; }
    public string? DisplayName { get; init; }
    public int? ElementTypeId { get; init; }
    public SwitchboardBand? Band { get; init; }
    public short? Elevation { get; init; }
    public short? ZIndex { get; init; }
    public OperationalTrackClass? TrackClass { get; init; }
    public int? DccAddress { get; init; }
    public SpatialEmbedding? Embedding { get; init; }
    public SpatialGraphBinding Binding { get; init; } = new();
    public List<SpatialGraphPort> Ports { get; init; } = [];
    public List<SpatialGraphInternalRoute> InternalRoutes { get; init; } = [];
    public List<string> EvidenceIds { get; init; } = [];
}

public sealed record SpatialCoordinateSpace
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// If not initialised, Kind holds the enum's zero value.
    /// </summary>
    public SpatialCoordinateSpaceKind Kind { get; init; }
    public Guid? PanelId { get; init; }
    public Guid? LayoutId { get; init; }
    public int? CellSize { get; init; }
    public int? Width { get; init; }
    public int? Height { get; init; }
    /// <summary>
    /// The origin defaults to 0, 0 when not set.
    /// </summary>
    public double OriginX { get; init; }
    public double OriginY { get; init; }
    public string Unit { get; init; }
    public string Crs { get; init; }
}
