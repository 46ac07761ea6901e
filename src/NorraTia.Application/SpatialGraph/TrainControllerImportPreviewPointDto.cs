/*
 * Holds one optional grid column and row; either may be null.
 */
namespace NorraTia.Application.SpatialGraph;

public sealed record TrainControllerImportPreviewPointDto
{
    public int? Col { get; init; }
    public int? Row { get; init; }
}
