using System;
using System.Collections.Generic;

namespace NorraTia.Application.SpatialGraph;

/// <summary>
/// Grid guidance for matching command vectors to the operational rail layout.
/// </summary>
public sealed record TrainControllerImportPreviewGridDto
{
    public double OriginX { get; init; }

    public double OriginY { get; init; }

    /// <summary>
    /// Cell size is in the same units as the origin; Columns and Rows give the grid extent in
    /// cells.
    /// </summary>
    public double CellWidth { get; init; }

    public double CellHeight { get; init; }

    public int Columns { get; init; }

    public int Rows { get; init; }
}

/// <summary>
/// Semantic counts for explainability in field-operator UI.
/// </summary>
public sealed record TrainControllerImportPreviewMetricsDto
{
    /// <summary>
    /// Parsed elements grouped by normalized semantic classification.
    /// </summary>
    public Dictionary<string, int> Classifications { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Counts of text-based items.
    /// </summary>
    public Dictionary<string, int> TextBoxes { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Counts of block geometries.
    /// </summary>
    public Dictionary<string, int> Blocks { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    public int AcceptedRailCommandCount { get; init; }

    public int PossibleRailCommandCount { get; init; }

    public int CellCandidateCount { get; init; }

    public int RejectedPrimitiveCount { get; init; }

    public int WarningCount { get; init; }
}

/// <summary>
/// Graph-connectivity preview before promotion.
/// </summary>
public sealed record TrainControllerImportPreviewConnectivityDto
{
    /// <summary>
    /// Counts connected rail groups; IsolatedComponentCount and SmallIsolatedComponentCount are
    /// reported alongside it.
    /// </summary>
    public int ComponentCount { get; init; }

    public int AcceptedRailCommandsBefore { get; init; }

    public int AcceptedRailCommandsAfter { get; init; }

    public int PossibleRailCommandsBefore { get; init; }

    public int PossibleRailCommandsAfter { get; init; }

    /// <summary>
    /// Pairs with the Before and After counts above, which show how accepted and possible rail
    /// commands shift across the connectivity pass.
    /// </summary>
    public int DowngradedToPossibleRail { get; init; }

    public int IsolatedComponentCount { get; init; }

    public int SmallIsolatedComponentCount { get; init; }

    public int LargestComponentCellCount { get; init; }
}

/// <summary>
/// Topology component discovered from accepted and possible rail commands.
/// </summary>
public sealed record TrainControllerImportPreviewRailComponentDto
{
    /// <summary>
    /// Required, so an instance cannot be built without it; it is a non-nullable string, but
    /// nothing here rules out an empty value.
    /// </summary>
    public required string Id { get; init; }

    public required string Decision { get; init; }

    public int CommandCount { get; init; }

    public int CellCount { get; init; }

    public int AcceptedCommandCount { get; init; }

    public int DowngradedCommandCount { get; init; }

    public int MaxPathCellCount { get; init; }

    public double MaxConfidence { get; init; }

    /// <summary>
    /// Starts as an empty list, so a component built without sources serializes as an empty array
    /// rather than null.
    /// </summary>
    public List<string> SourcePrimitiveIds { get; init; } = [];

    /// <summary>
    /// Not required and has no initializer, so it stays at the default of its type unless set.
    /// </summary>
    public TrainControllerImportPreviewBoundsDto Bounds { get; init; }
}
