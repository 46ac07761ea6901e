/*
 * Holds optional start and end grid columns and rows; each may be null.
 */
namespace NorraTia.Application.SpatialGraph;

public sealed record TrainControllerImportPreviewBoundsDto
{
    public int? StartCol { get; init; }
    public int? StartRow { get; init; }
    public int? EndCol { get; init; }
    public int? EndRow { get; init; }
}
