/*
 * Immutable records describing an import preview: its summary, its per-board entries and the paths
 * of generated artifact files.
 */
using System.Text.Json.Serialization;

namespace NorraTia.Application.SpatialGraph;

public sealed record TrainControllerImportPreviewDto
{
    public string SchemaVersion { get; init; } = "0.1";
    /// <summary>
    /// Marked required, so every object initializer must set it or the code will not compile.
    /// </summary>
    public required string ArtifactDirectory { get; init; }
    public string? SourceDetailsPath { get; init; }
    public DateTimeOffset GeneratedAtUtc { get; init; }
    /// <summary>
    /// Summary, Boards and Artifacts start as empty instances, so readers need no null checks when
    /// nothing is assigned.
    /// </summary>
    public TrainControllerImportPreviewSummaryDto Summary { get; init; } = new();
    public List<TrainControllerImportPreviewBoardDto> Boards { get; init; } = [];
    public TrainControllerImportPreviewArtifactsDto Artifacts { get; init; } = new();
}

public sealed record TrainControllerImportPreviewArtifactsDto
{
    public string? TurnoutDetailJoinPath { get; init; }
    public List<string> BoardOverlayPaths { get; init; } = [];
}
