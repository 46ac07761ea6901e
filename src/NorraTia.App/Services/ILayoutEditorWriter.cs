/*
 * Write side of the layout editor: cell create, update, move and delete, panel creation and grid
 * resizing, then graph derivation. Creates return the new Guid and edits return a bool. Because
 * derivation reads saved panels, cell and panel writes should complete before DeriveGraphAsync is
 * called.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorraTia.App.TrackEditor.Model;

namespace NorraTia.App.Services;

public interface ILayoutEditorWriter
{
    Task<Guid> CreateCellAsync(CreateCellRequest request, CancellationToken cancellationToken = default);
    Task<bool> UpdateCellAsync(UpdateCellRequest request, CancellationToken cancellationToken = default);
    Task<bool> MoveCellAsync(MoveCellRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Deletion takes the panel id and cell id directly, whereas update and move take request
    /// objects.
    /// </summary>
    Task<bool> DeleteCellAsync(Guid panelId, Guid cellId, CancellationToken cancellationToken = default);
    Task<Guid> CreatePanelAsync(CreatePanelRequest request, CancellationToken cancellationToken = default);
    Task<bool> UpdatePanelDimensionsAsync(Guid panelId, int gridWidth, int gridHeight, CancellationToken cancellationToken = default);
    /// <summary>JTS graph extraction over saved panels; persists branch-end stubs.</summary>
    Task<GraphDeriveResult> DeriveGraphAsync(Guid layoutId, CancellationToken cancellationToken = default);
}
