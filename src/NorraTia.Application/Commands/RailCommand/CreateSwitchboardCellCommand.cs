using System;
using NorraTia.SharedKernel;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>
/// Creates or replaces a switchboard cell in the caller's active generation.
/// </summary>
public sealed class CreateSwitchboardCellCommand : ICommand<Guid>
{
    public Guid? CellId { get; set; }
    public Guid PanelId { get; set; }
    public int Col { get; set; }
    public int Row { get; set; }
    /// <summary>
    /// Spans default to 1, so a cell with no span set covers a single column and row.
    /// </summary>
    public int SpanWidth { get; set; } = 1;
    public int SpanHeight { get; set; } = 1;
    public SwitchboardBand Band { get; set; }
    public short Elevation { get; set; }
    /// <summary>
    /// ZIndex is nullable, so leaving it unset is distinct from sending 0.
    /// </summary>
    public short? ZIndex { get; set; }
    public int ElementTypeId { get; set; }
    public byte Orientation { get; set; }
    public string? Name { get; set; }
    public int? DccAddress { get; set; }
    public bool IsBlockSegment { get; set; }
    public string? ConfigJson { get; set; }
    public OperationalTrackClass? TrackClass { get; set; }
    public Guid? GraphNodeId { get; set; }

    /// <summary>
    /// Controls whether the underlying track is also flagged as a block segment. Default false.
    /// </summary>
    public bool FlagUnderlyingAsBlockSegment { get; set; }
}
