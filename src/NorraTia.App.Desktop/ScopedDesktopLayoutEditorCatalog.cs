using Microsoft.Extensions.DependencyInjection;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// Resolves the Desktop ONLINE <see cref="DesktopLayoutEditorCatalog"/> from a fresh
/// scope PER CALL, so a long-lived caller never holds on to a disposed scoped catalog
/// across requests; each call disposes its own scope when done.
/// </summary>
internal sealed class ScopedDesktopLayoutEditorCatalog : ILayoutEditorCatalog
{
    private readonly IServiceScopeFactory _scopes;

    public ScopedDesktopLayoutEditorCatalog(IServiceScopeFactory scopes) => _scopes = scopes;

    public async Task<EditorSceneModel> GetPanelAsync(
        Guid layoutId, CancellationToken cancellationToken = default)
    {
        // Each method opens its own scope, so GetPanelAsync and GetDocumentAsync never share a
        // catalog instance even when called back to back.
        using var scope = _scopes.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<DesktopLayoutEditorCatalog>()
            .GetPanelAsync(layoutId, cancellationToken);
    }

    public async Task<EditorDocumentModel> GetDocumentAsync(
        Guid layoutId, CancellationToken cancellationToken = default)
    {
        // The await stays inside the using scope, so the catalog is not disposed while the
        // document query is still running.
        using var scope = _scopes.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<DesktopLayoutEditorCatalog>()
            .GetDocumentAsync(layoutId, cancellationToken);
    }
}
