namespace NorraTia.Application.SpatialGraph;

/// <summary>
/// Wire-stable DTO that exposes a single RailCommand rail path to PelvaVan consumers.
/// </summary>
/// <remarks>
/// Bounded to the minimal control-room metadata required by the Train Controller Import Preview.
/// </remarks>
public sealed record TrainControllerImportPreviewRailCommandDto
{
    /// <summary>Canonical track identifier (e.g. T001).</summary>
    public required string Id { get; init; }

    /// <summary>Source primitive identifier from which this path was extracted.</summary>
    public string? SourcePrimitiveId { get; init; }

    /// <summary>Classification of the rail path.</summary>
    public required string Classification { get; init; }

    /// <summary>Start column of the rail path.</summary>
    public int StartCol { get; init; }

    /// <summary>Start row of the rail path.</summary>
    public int StartRow { get; init; }

    /// <summary>End column of the rail path.</summary>
    public int EndCol { get; init; }

    /// <summary>End row of the rail path.</summary>
    public int EndRow { get; init; }

    /// <summary>Direction classification of the rail path.</summary>
    public string? Direction { get; init; }

    /// <summary>Number of cells that make up the rail path.</summary>
    public int PathCellCount { get; init; }

    /// <summary>Confidence in [0.0, 1.0] of the overall rail path classification.</summary>
    public double Confidence { get; init; }

    /// <summary>Deterministic ordered diagnostic reason codes (sorted ordinal, distinct).</summary>
    public List<string> Reasons { get; init; } = new();

    /// <summary>Connectivity decision propagated from upstream pixel connectivity (e.g. accepted, ambiguous).</summary>
    public string? ConnectivityDecision { get; init; }

    /// <summary>Connected component identifier propagated from upstream pixel connectivity.</summary>
    public string? ComponentId { get; init; }
}
