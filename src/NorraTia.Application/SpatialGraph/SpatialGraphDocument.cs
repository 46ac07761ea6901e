namespace NorraTia.Application.SpatialGraph;

/// <summary>
/// One spatial graph artifact: its coordinate spaces, the placed symbols and semantic nodes and
/// edges in them, and the evidence they rest on. Lists start empty, so builders append directly.
/// </summary>
public sealed record SpatialGraphDocument
{
    public required string ArtifactId { get; init; }
    public SpatialArtifactKind ArtifactKind { get; init; }
    public List<SpatialCoordinateSpace> CoordinateSpaces { get; init; } = [];
    public List<SpatialGraphSymbol> Symbols { get; init; } = [];
    public List<SpatialSemanticNode> Nodes { get; init; } = [];
    public List<SpatialSemanticEdge> Edges { get; init; } = [];
    public List<SpatialGraphEvidence> Evidence { get; init; } = [];
}
