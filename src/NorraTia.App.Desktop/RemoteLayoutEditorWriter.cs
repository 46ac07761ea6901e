/*
 * Sends Track Editor layout edits to the backend through one shared BackendClient. Cells are
 * created, updated, moved and deleted under a panel's cells path, panels are created under a
 * layout and resized, and graph derivation is triggered per layout. Each method builds one request
 * and reduces the response to a simple result: a Guid for creates, a bool for updates, moves and
 * deletes, and a GraphDeriveResult for derivation. Only DeriveGraphAsync catches exceptions; the
 * others let them reach the caller.
 */
using System.Net.Http.Json;
using NorraTia.App.Desktop.Backend;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// The desktop client's Track Editor save target — persists layout edits through the
/// fleet's <c>/api/rc/panels/{panelId}/cells/...</c> surface.
/// </summary>
internal sealed class RemoteLayoutEditorWriter : ILayoutEditorWriter
{
    /// <summary>
    /// Unlike the catalog classes, the writer makes no IsSignedIn check before calling.
    /// </summary>
    private readonly BackendClient _backend;

    public RemoteLayoutEditorWriter(BackendClient backend) => _backend = backend;

    public async Task<Guid> CreateCellAsync(CreateCellRequest r, CancellationToken cancellationToken = default)
    {
        // Band is sent as its integer value and TrackClass as its ToString() text, or null when
        // unset.
        using var response = await _backend.PostAsync($"/api/rc/panels/{r.PanelId}/cells", new
        {
            cellId = r.CellId,
            col = r.Col,
            row = r.Row,
            band = (int)r.Band,
            elevation = r.Elevation,
            zIndex = r.ZIndex,
            elementTypeId = r.ElementTypeId,
            orientation = r.Orientation,
            name = r.Name,
            dccAddress = r.DccAddress,
            spanWidth = r.SpanWidth,
            spanHeight = r.SpanHeight,
            isBlockSegment = r.IsBlockSegment,
            configJson = r.ConfigJson,
            trackClass = r.TrackClass?.ToString(),
            graphNodeId = r.GraphNodeId
        }, cancellationToken);
        // On an HTTP failure the caller gets back Guid.Empty, whether or not it proposed an id.
        if (!response.IsSuccessStatusCode) return Guid.Empty;

        // Only cellId is read from the body. A body that is not valid JSON throws here rather than
        // giving Guid.Empty.
        var created = await response.Content.ReadFromJsonAsync<CreatedCell>(BackendClient.JsonOptions, cancellationToken);
        // The fallback order is the server id, then the proposed id, then Guid.Empty.
        // CreatedCell.CellId is a non-nullable Guid, so the later fallbacks apply only when the
        // body is JSON null. A body without cellId gives Guid.Empty even when an id was proposed.
        return created?.CellId ?? r.CellId ?? Guid.Empty;
    }

    public async Task<bool> UpdateCellAsync(UpdateCellRequest r, CancellationToken cancellationToken = default)
    {
        // Sends the cell's editable properties; the position is changed through MoveCellAsync
        // instead.
        using var response = await _backend.PutAsync($"/api/rc/panels/{r.PanelId}/cells/{r.CellId}", new
        {
            name = r.Name,
            dccAddress = r.DccAddress,
            trackClass = r.TrackClass?.ToString(),
            configJson = r.ConfigJson,
            graphNodeId = r.GraphNodeId,
            updateGraphNodeId = r.UpdateGraphNodeId,
            orientation = r.Orientation,
            spanWidth = r.SpanWidth,
            spanHeight = r.SpanHeight,
            isBlockSegment = r.IsBlockSegment,
            elevation = r.Elevation,
            zIndex = r.ZIndex
        }, cancellationToken);
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> MoveCellAsync(MoveCellRequest r, CancellationToken cancellationToken = default)
    {
        // Uses the same PUT URL as UpdateCellAsync and differs only in its body: the new column
        // and row plus movingCellIds from the request.
        using var response = await _backend.PutAsync($"/api/rc/panels/{r.PanelId}/cells/{r.CellId}", new
        {
            newCol = r.NewCol,
            newRow = r.NewRow,
            movingCellIds = r.MovingCellIds
        }, cancellationToken);
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> DeleteCellAsync(Guid panelId, Guid cellId, CancellationToken cancellationToken = default)
    {
        using var response = await _backend.DeleteAsync($"/api/rc/panels/{panelId}/cells/{cellId}", cancellationToken);
        return response.IsSuccessStatusCode;
    }

    public async Task<Guid> CreatePanelAsync(CreatePanelRequest r, CancellationToken cancellationToken = default)
    {
        using var response = await _backend.PostAsync($"/api/rc/layouts/{r.LayoutId}/panels", new
        {
            panelId = r.PanelId,
            name = r.Name,
            index = r.Index,
            gridWidth = r.GridWidth,
            gridHeight = r.GridHeight,
            cellSize = r.CellSize
        }, cancellationToken);
        // As with cells, a failed create returns Guid.Empty.
        if (!response.IsSuccessStatusCode) return Guid.Empty;

        var created = await response.Content.ReadFromJsonAsync<CreatedPanel>(BackendClient.JsonOptions, cancellationToken);
        // Uses the same fallback as for cells, so a response object without panelId also gives
        // Guid.Empty.
        return created?.PanelId ?? r.PanelId ?? Guid.Empty;
    }

    public async Task<bool> UpdatePanelDimensionsAsync(Guid panelId, int gridWidth, int gridHeight,
        CancellationToken cancellationToken = default)
    {
        using var response = await _backend.PutAsync($"/api/rc/panels/{panelId}", new
        {
            gridWidth,
            gridHeight
        }, cancellationToken);
        return response.IsSuccessStatusCode;
    }

    public async Task<GraphDeriveResult> DeriveGraphAsync(Guid layoutId, CancellationToken cancellationToken = default)
    {
        // Every failure becomes a GraphDeriveResult with Success false, zero counts and a message.
        try
        {
            using var response = await _backend.PostAsync($"/api/rc/layouts/{layoutId}/derive-graph", new { }, cancellationToken);
            // The status goes into the message as a number, so a 404 gives "Derive failed (404).".
            if (!response.IsSuccessStatusCode)
                return new GraphDeriveResult(false, 0, 0, 0, $"Derive failed ({(int)response.StatusCode}).");

            var result = await response.Content.ReadFromJsonAsync<DeriveResponse>(BackendClient.JsonOptions, cancellationToken);
            // A JSON null body counts as a failure. Otherwise the server's flag, counts and error
            // text pass through unchanged, so a 2xx reply can still carry Success false.
            return result is null
                ? new GraphDeriveResult(false, 0, 0, 0, "Empty derive response.")
                : new GraphDeriveResult(result.Success, result.NodeCount, result.EdgeCount, result.CellsPatched, result.ErrorMessage);
        }
        catch (Exception ex)
        {
            // This also catches cancellation, so a cancelled derive returns a failed result
            // instead of throwing.
            return new GraphDeriveResult(false, 0, 0, 0, ex.Message);
        }
    }

    private sealed class CreatedCell { public Guid CellId { get; set; } }
    private sealed class CreatedPanel { public Guid PanelId { get; set; } }
    private sealed class DeriveResponse
    {
        public bool Success { get; set; }
        public int NodeCount { get; set; }
        public int EdgeCount { get; set; }
        public int CellsPatched { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
