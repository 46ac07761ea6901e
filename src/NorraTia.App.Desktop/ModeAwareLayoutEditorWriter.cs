/*
 * Sends every layout-editor write to the offline writer while a briefcase is mounted, and to the
 * online writer otherwise. The mode is read through Active on every call, not fixed at
 * construction, so mounting or unmounting between calls changes which store later writes reach. A
 * call that has already started stays with the writer it chose.
 */
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;

namespace NorraTia.App.Desktop.Hosting;

internal sealed class ModeAwareLayoutEditorWriter : ILayoutEditorWriter
{
    private readonly IBriefcaseContext _briefcase;
    private readonly ILayoutEditorWriter _online;
    private readonly ILayoutEditorWriter _offline;

    public ModeAwareLayoutEditorWriter(
        IBriefcaseContext briefcase, ILayoutEditorWriter online, ILayoutEditorWriter offline)
    {
        _briefcase = briefcase;
        _online = online;
        _offline = offline;
    }

    /// <summary>
    /// Evaluated on each access, so every method checks IsMounted at the moment it is called.
    /// </summary>
    private ILayoutEditorWriter Active => _briefcase.IsMounted ? _offline : _online;

    // Present mode = the mounted briefcase. The unmounted fallback is the ONLINE writer.
    public Task<Guid> CreateCellAsync(CreateCellRequest request, CancellationToken cancellationToken = default)
        => Active.CreateCellAsync(request, cancellationToken);

    public Task<bool> UpdateCellAsync(UpdateCellRequest request, CancellationToken cancellationToken = default)
        => Active.UpdateCellAsync(request, cancellationToken);

    public Task<bool> MoveCellAsync(MoveCellRequest request, CancellationToken cancellationToken = default)
        => Active.MoveCellAsync(request, cancellationToken);

    /// <summary>
    /// Deletion needs both the panel id and the cell id, and both go unchanged to the chosen
    /// writer.
    /// </summary>
    public Task<bool> DeleteCellAsync(Guid panelId, Guid cellId, CancellationToken cancellationToken = default)
        => Active.DeleteCellAsync(panelId, cellId, cancellationToken);

    public Task<Guid> CreatePanelAsync(CreatePanelRequest request, CancellationToken cancellationToken = default)
        => Active.CreatePanelAsync(request, cancellationToken);

    public Task<bool> UpdatePanelDimensionsAsync(
        Guid panelId, int gridWidth, int gridHeight, CancellationToken cancellationToken = default)
        => Active.UpdatePanelDimensionsAsync(panelId, gridWidth, gridHeight, cancellationToken);

    // Element-graph derivation rebuild, routed to the mounted briefcase when present.
    public Task<GraphDeriveResult> DeriveGraphAsync(Guid layoutId, CancellationToken cancellationToken = default)
        => Active.DeriveGraphAsync(layoutId, cancellationToken);
}
