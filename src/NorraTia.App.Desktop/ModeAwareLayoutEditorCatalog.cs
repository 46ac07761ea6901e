using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;

namespace NorraTia.App.Desktop.Hosting;

// Retargeting pair for the designer geometry: GetPanelAsync and GetDocumentAsync.
// The offline catalog answers while a briefcase is mounted, the online one otherwise.

internal sealed class ModeAwareLayoutEditorCatalog : ILayoutEditorCatalog
{
    private readonly IBriefcaseContext _briefcase;
    private readonly ILayoutEditorCatalog _online;
    private readonly ILayoutEditorCatalog _offline;

    public ModeAwareLayoutEditorCatalog(
        IBriefcaseContext briefcase, ILayoutEditorCatalog online, ILayoutEditorCatalog offline)
    {
        _briefcase = briefcase;
        _online = online;
        _offline = offline;
    }

    /// <summary>
    /// Active is re-evaluated on each access, so each of the two calls routes by the mount state at
    /// that moment.
    /// </summary>
    private ILayoutEditorCatalog Active => _briefcase.IsMounted ? _offline : _online;

    public Task<EditorSceneModel> GetPanelAsync(
        Guid layoutId, CancellationToken cancellationToken = default)
        => Active.GetPanelAsync(layoutId, cancellationToken);

    public Task<EditorDocumentModel> GetDocumentAsync(
        Guid layoutId, CancellationToken cancellationToken = default)
        => Active.GetDocumentAsync(layoutId, cancellationToken);
}
