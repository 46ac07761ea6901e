/*
 * Positional records carry requests and results between the track editor's panel creation, graph
 * derivation, drawing and move operations.
 */
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.App.TrackEditor.Model;

public sealed record CreatePanelRequest(Guid LayoutId, string Name, int Index, int GridWidth, int GridHeight, short CellSize)
{
    /// <summary>
    /// Kept outside the positional parameters, so it is set with an object initializer and stays
    /// null unless a caller supplies it.
    /// </summary>
    public Guid? PanelId { get; init; }
}
/// <summary>
/// Error defaults to null, so it can be left out where no message is given.
/// </summary>
public sealed record GraphDeriveResult(bool Success, int NodeCount, int EdgeCount, int CellsPatched, string? Error = null);
public sealed record EditorPlacement(int Col, int Row, string? Code, SwitchboardBand Band, byte Orientation, Guid CellId, Guid? ReplacedCellId);
public sealed record DrawResult(IReadOnlyList<EditorPlacement> Placements, IReadOnlyList<EditorCell> PriorCells);
public sealed record MoveGesture(IReadOnlyList<EditorCell> Cells, int DeltaRow, int DeltaCol);

/// <summary>
/// One row of the editor palette / ElementType catalog.
/// </summary>
public sealed record ElementTypeView(
    int Id, string? Code, SwitchboardBand Band, string DisplayName,
    bool IsTrackElement = false, short DefaultZIndex = 0, string? ConfigSchema = null);
