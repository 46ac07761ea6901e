using System;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.App.TrackEditor.Model;

/// <summary>
/// One persistence-ready cell: the placement identity (<c>Row</c>,
/// <c>Col</c>), the editor's <c>Band</c> token (a <see cref="SwitchboardBand"/>,
/// matching the renderer's grid DSL), and the marker <c>Code</c> from which the
/// persisted <c>ElementTypeId</c> is derived. The extended metadata the editor
/// UX requires (orientation, label, DCC address, track class, span) rides here
/// so a save/restore round-trips — the App maps it onto its persisted cell model.
/// </summary>
/// <param name="CellId">Stable cell identity, unique within the document.</param>
/// <param name="Row">Grid row (0-based).</param>
/// <param name="Col">Grid column (0-based).</param>
/// <param name="Band">Switchboard band the marker's glyph is drawn from.</param>
/// <param name="Code">Marker code denoting the symbol to draw.</param>
/// <param name="Orientation">Quarter-turns clockwise applied to the glyph (0–3).</param>
/// <param name="ElementTypeId">Persisted element/infrastructure type identifier.</param>
/// <param name="Elevation">Elevation band / level.</param>
/// <param name="ZIndex">Draw-order tie-break within a cell.</param>
/// <param name="SpanWidth">Cells this logical component spans horizontally (≥1). Authored on the anchor cell only.</param>
/// <param name="SpanHeight">Cells this logical component spans vertically (≥1).</param>
/// <param name="IsBlockSegment">Nudge-able, visually connected block-line segment.</param>
/// <param name="Name">Operator/authored component identity.</param>
/// <param name="DccAddress">DCC decoder address when the marker carries one.</param>
/// <param name="TrackClass">Operational track class, when applicable.</param>
/// <param name="GraphNodeId">Optional typed node-layer ref this cell renders.</param>
/// <param name="GraphEdgeId">Optional typed edge-layer ref this cell renders.</param>
/// <param name="ConfigJson">Optional JSON-serialized config/labels bag.</param>
/// <param name="IsLocked">Spatially locked: blocks move/delete/overwrite over its whole footprint.</param>
public sealed record EditorCellModel(
    Guid CellId, int Row, int Col, SwitchboardBand Band, string Code, byte Orientation = 0)
{
    /// <summary>Persisted element/infrastructure type identifier.</summary>
    public int ElementTypeId { get; init; }

    /// <summary>Elevation band / level.</summary>
    public short Elevation { get; init; }

    /// <summary>Draw-order tie-break within a cell.</summary>
    public short ZIndex { get; init; }

    /// <summary>Cells this logical component spans horizontally (≥1).</summary>
    public int SpanWidth { get; init; } = 1;

    /// <summary>Cells this logical component spans vertically (≥1).</summary>
    public int SpanHeight { get; init; } = 1;

    /// <summary>Nudge-able, visually connected block-line segment.</summary>
    public bool IsBlockSegment { get; init; }

    /// <summary>Operator/authored component identity.</summary>
    public string? Name { get; init; }

    /// <summary>DCC decoder address when the marker carries one.</summary>
    public int? DccAddress { get; init; }

    /// <summary>Operational track class, when applicable.</summary>
    public OperationalTrackClass? TrackClass { get; init; }

    /// <summary>Optional typed node-layer reference this cell renders.</summary>
    public Guid? GraphNodeId { get; init; }

    /// <summary>Optional typed edge-layer reference this cell renders.</summary>
    public Guid? GraphEdgeId { get; init; }

    /// <summary>Optional JSON-serialized config/labels bag.</summary>
    public string? ConfigJson { get; init; }

    /// <summary>Spatially locked: blocks move/delete/overwrite over its whole footprint.</summary>
    public bool IsLocked { get; init; }
}
