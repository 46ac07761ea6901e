/*
 * Immutable records locate something inside a named coordinate space of a given kind:
 * SpatialEmbedding places an element with optional grid cell, orientation, span, free coordinates,
 * rotation and elevation, while SpatialPathPoint keeps only grid or free coordinates for one path
 * point.
 */
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.SpatialGraph;

public sealed record SpatialEmbedding
{
    public required string SpaceId { get; init; }
    public SpatialCoordinateSpaceKind Kind { get; init; }
    /// <summary>
    /// Every coordinate is nullable, so readers must check which fields are set instead of taking
    /// zero as a position.
    /// </summary>
    public int? Col { get; init; }
    public int? Row { get; init; }
    public byte? Orientation { get; init; }
    public int? SpanWidth { get; init; }
    public int? SpanHeight { get; init; }
    public double? X { get; init; }
    public double? Y { get; init; }
    public double? Z { get; init; }
    public double? Rotation { get; init; }
    public short? Elevation { get; init; }
}

public sealed record SpatialPathPoint
{
    public required string SpaceId { get; init; }
    public SpatialCoordinateSpaceKind Kind { get; init; }
    public int? Col { get; init; }
    public int? Row { get; init; }
    public double? X { get; init; }
    public double? Y { get; init; }
    public double? Z { get; init; }
}
