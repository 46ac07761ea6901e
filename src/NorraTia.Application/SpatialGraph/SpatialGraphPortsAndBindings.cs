using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.CellConnections;

namespace NorraTia.Application.SpatialGraph;

/// <summary>
/// A physical attachment point of a node (socket, coax, fibre bay, load).
/// </summary>
public sealed record SpatialGraphPort
{
    public required string Name { get; init; }

    /// <summary>Where this port sits on its node.</summary>
    public CellDirection? Direction { get; init; }

    /// <summary>
    /// Defaults to Unknown rather than the enum's zero value, so an unset port never reads as a
    /// real transport.
    /// </summary>
    public TransportMode TransportMode { get; init; } = TransportMode.Unknown;

    /// <summary>e.g. <c>rf-out</c>, <c>SINGLE_IN</c>, <c>LOAD</c>, <c>DIAG_CPLD</c>.</summary>
    public string? Role { get; init; }
}

/// <summary>
/// A permitted pass-through on a multi-port device. Bidirectionality is an
/// explicit attribute on each route.
/// </summary>
public sealed record SpatialGraphInternalRoute
{
    public required string FromPort { get; init; }
    public required string ToPort { get; init; }
    public required string RouteName { get; init; }
    /// <summary>
    /// Nothing here checks the cost, so zero or negative values are accepted as given.
    /// </summary>
    public int CostMs { get; init; }
    /// <summary>
    /// Defaults to true, so a route built without setting this flag passes in both directions.
    /// </summary>
    public bool IsBidirectional { get; init; } = true;
}

/// <summary>
/// Traceability — maps a record in one of the sibling models this layer
/// overlays (a layout, a panel, a switchboard cell, a graph node or edge) to
/// its location here.
/// </summary>
public sealed record SpatialGraphBinding
{
    public Guid? LayoutId { get; init; }
    public Guid? PanelId { get; init; }
    public Guid? SwitchboardCellId { get; init; }
    public Guid? GraphNodeId { get; init; }
    public Guid? GraphEdgeId { get; init; }
    public string? SourceEntityKind { get; init; }
}

/// <summary>
/// A free-form note riding on the graph. An annotation carries no
/// <c>TransportMode</c>; it is knowledge about the physical system, backed by
/// <see cref="SpatialGraphEvidence"/>, not a measurement of it.
/// </summary>
public sealed record SpatialGraphAnnotation
{
    public required string Id { get; init; }
    public required string Kind { get; init; }
    public required string Text { get; init; }
    public string? TargetId { get; init; }
    public SpatialEmbedding? Embedding { get; init; }
    /// <summary>
    /// Starts as an empty list rather than null, so callers can append without a null check.
    /// Entries are not checked against existing evidence ids.
    /// </summary>
    public List<string> EvidenceIds { get; init; } = new();
}

/// <summary>
/// Where an annotation (or anything else in the graph) came from.
/// <c>SourceId</c> and <c>SourceKind</c> are plain strings, not a closed enum.
/// </summary>
public sealed record SpatialGraphEvidence
{
    public required string Id { get; init; }
    public required string SourceKind { get; init; }
    public string? SourceId { get; init; }
    public string? Description { get; init; }
    /// <summary>
    /// Defaults to 1.0 when unset. No range is enforced here, so values outside 0..1 pass through
    /// unchecked.
    /// </summary>
    public double Confidence { get; init; } = 1.0;
    public SpatialEmbedding? Embedding { get; init; }
}

/// <summary>
/// Conventional id minting for the SpatialGraph models, so every new id
/// follows one scheme. Ids stay apart across models by a lowercase-kebab
/// prefix that no two models share.
/// </summary>
public static class SpatialGraphIds
{
    public static string PanelSpace(Guid panelId) => $"panel:{panelId}";
    public static string LayoutGridSpace(Guid layoutId) => $"layout-grid:{layoutId}";
    /// <summary>
    /// Shares the layout Guid with LayoutGridSpace; only the prefix keeps the two ids apart, so
    /// neither prefix may change without the other staying distinct.
    /// </summary>
    public static string ModelSpace(Guid layoutId) => $"model:{layoutId}";
    public static string SwitchboardCell(Guid cellId) => $"cell:{cellId}";
    public static string GraphNode(Guid nodeId) => $"graph-node:{nodeId}";
    public static string GraphEdge(Guid edgeId) => $"graph-edge:{edgeId}";
    /// <summary>
    /// The id is formatted with Guid's default "D" form, e.g. sourceKind "scan" gives
    /// "ev:scan:1b4e28ba-2fa1-11d2-883f-0016d3cca427". The sourceKind is not escaped, so a kind
    /// containing ':' makes the id ambiguous to split.
    /// </summary>
    public static string Evidence(string sourceKind, Guid id) => $"ev:{sourceKind}:{id}";
}
