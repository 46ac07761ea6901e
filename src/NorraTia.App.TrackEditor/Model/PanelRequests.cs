using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.App.TrackEditor.Model;

/// <summary>
/// Carries the parameters required by <see cref="IPanelService.CreateCellAsync"/>
/// to instantiate and persist a new rack-cell record for a panel.
/// </summary>
/// <remarks>
/// Use <c>with</c> expressions to clone and override a subset of fields:
/// <code>var dup = request with { CellId = Guid.NewGuid() };</code>
/// </remarks>
public sealed record CreateCellRequest(
    Guid PanelId,
    int Col,
    int Row,
    SwitchboardBand Band,
    int ElementTypeId,
    byte Orientation = 0
)
{
    /// <summary>
    /// Optional, and nothing in this record fills it in when it is left null.
    /// </summary>
    public Guid? CellId { get; init; }
    public short Elevation { get; init; }
    public short? ZIndex { get; init; }
    public string? Name { get; init; }
    public int? DccAddress { get; init; }

    /// <summary>
    /// Number of grid columns this cell visually spans on the panel.
    /// Defaults to <c>1</c>.
    /// </summary>
    public int SpanWidth { get; init; } = 1;

    /// <summary>Vertical equivalent of <see cref="SpanWidth"/>.</summary>
    public int SpanHeight { get; init; } = 1;

    public bool IsBlockSegment { get; init; }
    public string? ConfigJson { get; init; }

    /// <summary>Operational track class for the new cell.</summary>
    public OperationalTrackClass? TrackClass { get; init; }
    public Guid? GraphNodeId { get; init; }

    /// <summary>When <see langword="true"/>, the underlying element is configured as a block segment (configure panel).</summary>
    public bool FlagUnderlyingAsBlockSegment { get; init; }
}

/// <summary>
/// Carries the mutable properties that are allowed to change on an existing
/// rack cell. Only <see langword="non-null"/> fields are applied by
/// <see cref="IPanelService.UpdateCellAsync"/>; <see langword="null"/> fields
/// leave the existing value unchanged.
/// </summary>
public sealed record UpdateCellRequest(Guid CellId)
{
    /// <summary>
    /// Not a positional parameter, so it keeps its default value unless set in an object
    /// initializer or a with expression.
    /// </summary>
    public Guid PanelId { get; init; }
    public string? Name { get; init; }
    public int? DccAddress { get; init; }
    public OperationalTrackClass? TrackClass { get; init; }
    public string? ConfigJson { get; init; }
    public Guid? GraphNodeId { get; init; }
    /// <summary>
    /// A null GraphNodeId looks the same whether the caller meant "no change" or "no link", so this
    /// flag is what tells the two apart.
    /// </summary>
    public bool UpdateGraphNodeId { get; init; }

    /// <summary>
    /// Null leaves the orientation unchanged, whereas the create request falls back to 0.
    /// </summary>
    public byte? Orientation { get; init; }

    /// <summary>New grid column span. <see langword="null"/> leaves the value unchanged.</summary>
    public int? SpanWidth { get; init; }

    /// <summary>New grid row span. <see langword="null"/> leaves the value unchanged.</summary>
    public int? SpanHeight { get; init; }
    /// <summary>
    /// Nullable so that an explicit false can be applied, while null still leaves the existing
    /// value unchanged.
    /// </summary>
    public bool? IsBlockSegment { get; init; }
    public short? Elevation { get; init; }
    public short? ZIndex { get; init; }
}

/// <summary>
/// Parameters for moving a panel cell, together with the cells moved alongside it, to a new grid position.
/// </summary>
public sealed record MoveCellRequest(
    Guid CellId,
    int NewCol,
    int NewRow,
    IReadOnlyList<Guid> MovingCellIds
)
{
    /// <summary>Panel that owns <see cref="CellId"/>.</summary>
    public Guid PanelId { get; init; }
}
