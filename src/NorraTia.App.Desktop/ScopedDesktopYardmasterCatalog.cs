using Microsoft.Extensions.DependencyInjection;
using NorraTia.App.Services;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// The Yardmaster view's <see cref="IYardmasterCatalog"/>: resolves <see cref="DesktopYardmasterCatalog"/>
/// from a fresh DI scope per call, so its scoped collaborators are live rather than captured.
/// </summary>
internal sealed class ScopedDesktopYardmasterCatalog : IYardmasterCatalog
{
    private readonly IServiceScopeFactory _scopes;

    public ScopedDesktopYardmasterCatalog(IServiceScopeFactory scopes)
    { _scopes = scopes; }

    /// <summary>
    /// The scope lives only for this call and is disposed after the awaited result, so the resolved
    /// catalog must not hand back anything tied to it.
    /// </summary>
    public async Task<YardSnapshot> GetYardAsync(Guid layoutId, Guid? yardLocationId = null, CancellationToken cancellationToken = default)
    {
        using IServiceScope scope = _scopes.CreateScope();
        // Resolves the concrete DesktopYardmasterCatalog type, which must be registered directly,
        // not only as IYardmasterCatalog.
        return await scope.ServiceProvider.GetRequiredService<DesktopYardmasterCatalog>()
            .GetYardAsync(layoutId, yardLocationId, cancellationToken);
    }

    public async Task<YardTrackDetail?> GetTrackDetailAsync(Guid layoutId, Guid trackId, CancellationToken cancellationToken = default)
    {
        using IServiceScope scope = _scopes.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<DesktopYardmasterCatalog>()
            .GetTrackDetailAsync(layoutId, trackId, cancellationToken);
    }
}
