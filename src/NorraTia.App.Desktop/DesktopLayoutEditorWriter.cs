/*
 * Turns layout-editor requests into application commands and sends each one through a single
 * dispatcher. Cell and panel methods copy request fields one-to-one into command objects and hand
 * back the dispatcher's task without awaiting it. MoveCellAsync copies MovingCellIds into a list,
 * and DeleteCellAsync sends only the cell id, ignoring the panel id it receives. DeriveGraphAsync
 * is the only method that awaits, because it must turn the command's result into the editor's
 * GraphDeriveResult. The class keeps no state besides the dispatcher and imposes no order of
 * calls.
 */
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Application.Commands.RailCommand;
using NorraTia.Application.Common;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// Desktop implementation of the <see cref="ILayoutEditorWriter"/> port: maps editor
/// request DTOs to commands and sends them through <see cref="IDispatcher"/>.
/// </summary>
internal sealed class DesktopLayoutEditorWriter : ILayoutEditorWriter
{
    /// <summary>
    /// This is the only dependency, and every method sends its command through it. Whatever the
    /// handlers do with each command is decided behind this seam, not in this class.
    /// </summary>
    private readonly IDispatcher _dispatcher;

    public DesktopLayoutEditorWriter(IDispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    /// <inheritdoc />
    public Task<Guid> CreateCellAsync(CreateCellRequest r, CancellationToken cancellationToken = default)
        => _dispatcher.SendAsync(new CreateSwitchboardCellCommand
        {
            CellId = r.CellId,
            PanelId = r.PanelId,
            Col = r.Col,
            Row = r.Row,
            Band = r.Band,
            Elevation = r.Elevation,
            ZIndex = r.ZIndex,
            ElementTypeId = r.ElementTypeId,
            Orientation = r.Orientation,
            Name = r.Name,
            DccAddress = r.DccAddress,
            SpanWidth = r.SpanWidth,
            SpanHeight = r.SpanHeight,
            IsBlockSegment = r.IsBlockSegment,
            ConfigJson = r.ConfigJson,
            TrackClass = r.TrackClass,
            GraphNodeId = r.GraphNodeId,
            FlagUnderlyingAsBlockSegment = r.FlagUnderlyingAsBlockSegment,
        }, cancellationToken);

    /// <inheritdoc />
    public Task<bool> UpdateCellAsync(UpdateCellRequest r, CancellationToken cancellationToken = default)
        => _dispatcher.SendAsync(new UpdateSwitchboardCellCommand
        {
            CellId = r.CellId,
            Name = r.Name,
            DccAddress = r.DccAddress,
            TrackClass = r.TrackClass,
            ConfigJson = r.ConfigJson,
            GraphNodeId = r.GraphNodeId,
            UpdateGraphNodeId = r.UpdateGraphNodeId,
            Orientation = r.Orientation,
            SpanWidth = r.SpanWidth,
            SpanHeight = r.SpanHeight,
            IsBlockSegment = r.IsBlockSegment,
            Elevation = r.Elevation,
            ZIndex = r.ZIndex,
        }, cancellationToken);

    /// <inheritdoc />
    public Task<bool> MoveCellAsync(MoveCellRequest r, CancellationToken cancellationToken = default)
        => _dispatcher.SendAsync(new MoveSwitchboardCellCommand
        {
            CellId = r.CellId,
            NewCol = r.NewCol,
            NewRow = r.NewRow,
            MovingCellIds = r.MovingCellIds.ToList(),
        }, cancellationToken);

    /// <inheritdoc />
    public Task<bool> DeleteCellAsync(Guid panelId, Guid cellId, CancellationToken cancellationToken = default)
        => _dispatcher.SendAsync(new DeleteSwitchboardCellCommand { CellId = cellId },
            cancellationToken);

    /// <inheritdoc />
    public Task<Guid> CreatePanelAsync(CreatePanelRequest r, CancellationToken cancellationToken = default)
        => _dispatcher.SendAsync(new CreateSwitchboardPanelCommand
        {
            PanelId = r.PanelId,
            LayoutId = r.LayoutId,
            Name = r.Name,
            Index = r.Index,
            GridWidth = r.GridWidth,
            GridHeight = r.GridHeight,
            CellSize = r.CellSize,
        }, cancellationToken);

    /// <inheritdoc />
    public Task<bool> UpdatePanelDimensionsAsync(Guid panelId, int gridWidth, int gridHeight, CancellationToken cancellationToken = default)
        => _dispatcher.SendAsync(new UpdateSwitchboardPanelDimensionsCommand
        {
            PanelId = panelId,
            GridWidth = gridWidth,
            GridHeight = gridHeight,
        }, cancellationToken);

    /// <inheritdoc />
    public async Task<GraphDeriveResult> DeriveGraphAsync(Guid layoutId, CancellationToken cancellationToken = default)
    {
        // This result is awaited rather than passed straight through because
        // DeriveLayoutGraphResult is not the type the port returns. Its fields are copied into a
        // new object below.
        DeriveLayoutGraphResult cmdResult = await _dispatcher.SendAsync(
            new DeriveLayoutGraphCommand { LayoutId = layoutId }, cancellationToken);

        // The fields are passed by position: success flag, node count, edge count, cells patched,
        // then error message. The order must match GraphDeriveResult's constructor. The three
        // counts are all integers, so reordering the parameters on either side would still compile
        // but would silently swap the counts.
        return new GraphDeriveResult(
            cmdResult.Success,
            cmdResult.NodeCount,
            cmdResult.EdgeCount,
            cmdResult.CellsPatched,
            cmdResult.ErrorMessage);
    }
}
