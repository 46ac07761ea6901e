namespace NorraTia.Application.SpatialGraph;

/// <summary>
/// Wire-stable DTO that exposes a single RailCommand block candidate to PelvaVan consumers.
/// </summary>
/// <remarks>
/// Collections are exposed as plain lists for stable JSON serialization.
/// </remarks>
public sealed record TrainControllerImportPreviewBlockCandidateDto
{
    /// <summary>Stable block candidate identifier (e.g. BC_001).</summary>
    public required string Id { get; init; }

    /// <summary>Classification of the block candidate.</summary>
    public required string Classification { get; init; }

    /// <summary>Orientation classification of the block candidate (Horizontal, Vertical, Square, Unknown).</summary>
    public string? Orientation { get; init; }

    /// <summary>Bounding box left-most column.</summary>
    public int StartCol { get; init; }

    /// <summary>Bounding box top-most row.</summary>
    public int StartRow { get; init; }

    /// <summary>Bounding box right-most column.</summary>
    public int EndCol { get; init; }

    /// <summary>Bounding box bottom-most row.</summary>
    public int EndRow { get; init; }

    /// <summary>Center column.</summary>
    public int CenterCol { get; init; }

    /// <summary>Center row.</summary>
    public int CenterRow { get; init; }

    /// <summary>Width of the bounding box in grid cells.</summary>
    public int SpanWidth { get; init; } = 1;

    /// <summary>Height of the bounding box in grid cells.</summary>
    public int SpanHeight { get; init; } = 1;

    /// <summary>Length of the block candidate in grid cells (dominant bounding-box axis).</summary>
    public int LengthCells { get; init; }

    /// <summary>Thickness of the block candidate in grid cells (minor bounding-box axis).</summary>
    public int ThicknessCells { get; init; }

    /// <summary>Deterministic occupancy state (Enabled, Disabled, Mixed, Unknown).</summary>
    public required string OccupancyState { get; init; }

    /// <summary>Confidence in [0.0, 1.0] of this classification.</summary>
    public double Confidence { get; init; }

    /// <summary>Deterministic ordered diagnostic reason codes (sorted ordinal, distinct).</summary>
    public List<string> Reasons { get; init; } = new();

    /// <summary>Optional pixel bounds propagated from upstream extraction.</summary>
    public TrainControllerImportPreviewPixelBoundsDto? PixelBounds { get; init; }

    /// <summary>Contributing cells.</summary>
    public List<TrainControllerImportPreviewCellRefDto> Cells { get; init; } = new();
}
