using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.DTOs.RailCommand;

/// <summary>
/// Full switchboard payload for one layout: every panel, ordered, with every
/// cell of every element placement. The grid editor hydrates from this single
/// fetch; the pack/save cycle pushes size changes back through panel endpoints.
/// </summary>
public class SwitchboardEditorDto
{
    public Guid LayoutId { get; set; }
    public List<SwitchboardPanelDto> Panels { get; set; } = new();
}

public class SwitchboardPanelDto
{
    public Guid PanelId { get; set; }
    /// <summary>
    /// Panel order within the layout; the editor relies on this rather than list position when
    /// saving.
    /// </summary>
    public int Index { get; set; }
    public string Name { get; set; } = string.Empty;
    public int GridWidth { get; set; }
    public int GridHeight { get; set; }
    /// <summary>Normalized editor zoom level. 80 is the default.</summary>
    public int CellSize { get; set; } = 80;
    /// <summary>When true, ctrl+mouse-wheel zooms the editor instead of scrolling.</summary>
    public bool MouseZoomEnabled { get; set; } = true;
    public List<SwitchboardCellDto> Cells { get; set; } = new();
}

public class SwitchboardCellDto
{
    public Guid CellId { get; set; }
    public int Col { get; set; }
    public int Row { get; set; }
    /// <summary>
    /// Band, Elevation and ZIndex together decide stacking when cells overlap the same grid
    /// position.
    /// </summary>
    public SwitchboardBand Band { get; set; }
    public short Elevation { get; set; }
    public short ZIndex { get; set; }

    /// <summary>Stable catalog code — the durable reference; maps to the renderer mapping table.</summary>
    public int ElementTypeId { get; set; }
    /// <summary>
    /// Human-readable code sent alongside the numeric id; the id is what persists, so the code
    /// should not be used as a key.
    /// </summary>
    public string ElementTypeCode { get; set; } = string.Empty;

    /// <summary>
    /// Byte keeps orientation compact; the valid range is set by the renderer, not by this type.
    /// </summary>
    public byte Orientation { get; set; }
    /// <summary>
    /// Span is in grid cells from Col/Row, so a 2x1 element at column 4 also covers column 5.
    /// </summary>
    public int SpanWidth { get; set; }
    public int SpanHeight { get; set; }
    public bool IsBlockSegment { get; set; }

    /// <summary>Per-instance name — turnout/signal number, station name, staging track.</summary>
    public string? Name { get; set; }
    /// <summary>Locomotive DCC decoder address, where an icon displays an engine.</summary>
    public int? DccAddress { get; set; }
    /// <summary>Display-only icon vocabulary — the operating class lives on the graph element.</summary>
    public OperationalTrackClass? TrackClass { get; set; }

    /// <summary>
    /// Cross-cache references resolved at read time against the block/graph caches.
    /// At most one of the pair is set per cell; both null means not committed to the
    /// operating cache (the placement is not directly manipulable in operations).
    /// </summary>
    public Guid? GraphNodeId { get; set; }
    public Guid? GraphEdgeId { get; set; }

    /// <summary>
    /// Per-instance element configuration, opaque to the backend.
    /// </summary>
    public string? ConfigJson { get; set; }

    /// <summary>
    /// A locked cell cannot move — the editor must refuse drags that would displace it.
    /// </summary>
    public bool IsLocked { get; set; }
}
