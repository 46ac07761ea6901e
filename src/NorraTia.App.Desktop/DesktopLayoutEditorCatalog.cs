using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Application.Common;
using NorraTia.Application.Queries.RailCommand;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// Desktop local-mode <see cref="ILayoutEditorCatalog"/>. Reads the switchboard
/// via <see cref="GetSwitchboardForEditorQuery"/> (routed through the local
/// <see cref="IDispatcher"/>) and maps it to the Desktop's
/// <see cref="EditorDocumentModel"/> via <see cref="SwitchboardEditorMapper"/>.
/// A document without panels yields no panel scene.
/// </summary>
internal sealed class DesktopLayoutEditorCatalog : ILayoutEditorCatalog
{
    private readonly IDispatcher _dispatcher;

    public DesktopLayoutEditorCatalog(IDispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    public async Task<EditorSceneModel?> GetPanelAsync(
        Guid layoutId,
        CancellationToken cancellationToken = default)
    {
        var document = await GetDocumentAsync(layoutId, cancellationToken);
        // Only the first panel becomes the scene; a null or empty panel list gives null, not an
        // empty scene.
        return document is not null && document.Panels is not null && document.Panels.Count > 0
            ? document.Panels[0].ToScene()
            : null;
    }

    public async Task<EditorDocumentModel?> GetDocumentAsync(
        Guid layoutId,
        CancellationToken cancellationToken = default)
    {
        var dto = await _dispatcher.QueryAsync(
            new GetSwitchboardForEditorQuery { LayoutId = layoutId },
            cancellationToken);

        // The layout id is passed separately, so the mapper gets it even if the DTO doesn't carry
        // it.
        return SwitchboardEditorMapper.ToDocument(dto, layoutId);
    }
}
