using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.App.TrackEditor.Model;

/// <summary>
/// One occupied cell of the layout being edited. An immutable record so we can re-place it on
/// the grid (changing <see cref="Row"/>/<see cref="Col"/>) without mutating shared state.
/// </summary>
/// <param name="CellId">Matches op_editor_layout_cell.id — existing cells round-trip on save.</param>
/// <param name="Row">Top-left grid row of this element (inclusive).</param>
/// <param name="Col">Top-left grid column of this element (inclusive).</param>
/// <param name="Band">Switchboard band this element sits in.</param>
/// <param name="Code">op_rail_element_type.code — e.g. "T0", "TWO_ROAD_IN".</param>
/// <param name="Orientation">0..7: rotation in 45° steps.</param>
public readonly record struct EditorCell(
    Guid CellId,
    int Row,
    int Col,
    SwitchboardBand Band,
    string Code,
    byte Orientation = 0)
{
    /// <summary>
    /// This declaration replaces the generated property. It must stay initialised from the
    /// parameter, or the constructor's value would be lost.
    /// </summary>
    public byte Orientation { get; init; } = Orientation;

    /// <summary>
    /// There is no range check here. Orientation 3 gives 135°, and an out-of-range 8 would give
    /// 360°.
    /// </summary>
    public double RotationDegrees => Orientation * 45d;

    /// <summary>Original element type for this instance. Carries the palette identity for
    /// generic icons such as T0/SIGNAL, where <see cref="Code"/> alone is ambiguous.</summary>
    public int ElementTypeId { get; init; }

    /// <summary>Vertical elevation level for stacked tracks.</summary>
    public short Elevation { get; init; }

    /// <summary>Stable paint order for overlapping tracks/transitions. Higher paints later.</summary>
    public short ZIndex { get; init; }

    /// <summary>How many grid columns this element covers; 1 unless set otherwise.</summary>
    public int SpanWidth { get; init; } = 1;

    /// <summary>
    /// This is the number of grid rows the element covers. It is 1 unless set, with the same
    /// default(EditorCell) caveat as SpanWidth.
    /// </summary>
    public int SpanHeight { get; init; } = 1;

    /// <summary>True on the extra segments of an element that was resized into several cells.</summary>
    public bool IsBlockSegment { get; init; }

    /// <summary>Operator name, e.g. "A", "Yard South" — null when unset.</summary>
    public string? Name { get; init; }

    /// <summary>Per-instance DCC address — null when unset or not applicable.</summary>
    public int? DccAddress { get; init; }

    /// <summary>Operational track class — null means inherit from the row/parent track.</summary>
    public OperationalTrackClass? TrackClass { get; init; }

    /// <summary>Scene-graph junction identity (op_layout_graph_node.id). Null otherwise.</summary>
    public Guid? GraphNodeId { get; init; }

    /// <summary>Scene-graph block identity (op_layout_graph_edge.id). Null otherwise.</summary>
    public Guid? GraphEdgeId { get; init; }

    /// <summary>Raw per-element config JSON blob (the N4.3 properties editor's format).</summary>
    public string? ConfigJson { get; init; }

    public bool IsLocked { get; init; }
}

/// <summary>
/// Renderer-agnostic description of the whole scene: dimensions and cells.
/// </summary>
public sealed record EditorSceneModel(
    int Rows,
    int Cols,
    int CellSize,
    IReadOnlyList<EditorCellModel> Cells);
