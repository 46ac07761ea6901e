using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Pure-logic projection of a PanelLayout's topology. UI-independent.
/// </summary>
public sealed record PanelSpec(
    int GridWidth,
    int GridHeight,
    List<CellSpec> Cells,
    List<string> Warnings)
{
    /// <summary>
    /// Extra constructor for callers with no warnings; it supplies a fresh empty list, so Warnings
    /// is never null from this path.
    /// </summary>
    public PanelSpec(int gridWidth, int gridHeight, List<CellSpec> cells)
        : this(gridWidth, gridHeight, cells, new List<string>())
    { }
}

/// <summary>
/// Per-cell projection: one entry per CellPlacement (turnout body / turnout cell / block) OR
/// per composite CTC element (track detection symbol). CtcPanelGenerator hands the name in as
/// Label and the graph node as EntityId: they are Name and GraphNodeId under other names.
/// </summary>
public sealed record CellSpec(
    int Col,
    int Row,
    SwitchboardBand Band,
    string ElementTypeCode,
    byte Orientation,
    string? Name = null,
    int? DccAddress = null,
    Guid? GraphNodeId = null,
    int SpanWidth = 1,
    string? Label = null,
    Guid? EntityId = null)
{
    public string? Name { get; init; } = Name ?? Label;
    public Guid? GraphNodeId { get; init; } = GraphNodeId ?? EntityId;
    public string? Label => Name;
    public Guid? EntityId => GraphNodeId;
}
