/*
 * Immutable data record describing one element to create when an import is applied, placed by
 * column, row, band and elevation on the grid.
 */
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.SpatialGraph;

public sealed record TrainControllerImportApplyCreateCommandDto
{
    public int Col { get; init; }
    public int Row { get; init; }
    public SwitchboardBand Band { get; init; }
    public short Elevation { get; init; }
    public int ElementTypeId { get; init; }
    public byte Orientation { get; init; }
    public string? Name { get; init; }
    public int? DccAddress { get; init; }
    /// <summary>
    /// Defaults to 1 when left unset, unlike the other numeric members, which default to zero.
    /// </summary>
    public int SpanWidth { get; init; } = 1;
    public bool IsBlockSegment { get; init; }
    public string? ConfigJson { get; init; }
    public bool FlagUnderlyingAsBlockSegment { get; init; }
}
