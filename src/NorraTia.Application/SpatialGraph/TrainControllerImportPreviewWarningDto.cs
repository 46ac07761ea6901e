/*
 * Carries one preview warning message, optionally tied to a primitive id and start and end points.
 */
namespace NorraTia.Application.SpatialGraph;

public sealed record TrainControllerImportPreviewWarningDto
{
    public string? PrimitiveId { get; init; }
    public required string Message { get; init; }
    /// <summary>
    /// Defaults to an empty list, never null.
    /// </summary>
    public List<string> ClassificationReasons { get; init; } = [];
    public string? ConnectivityDecision { get; init; }
    public TrainControllerImportPreviewPointDto? Start { get; init; }
    public TrainControllerImportPreviewPointDto? End { get; init; }
}
