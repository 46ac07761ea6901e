using Microsoft.Extensions.DependencyInjection;
using NorraTia.App.Services;

namespace NorraTia.App.Desktop.Hosting;

// Retargeting pair for the top-chip organization and layout COUNTS. Mode-selected at
// call time via IBriefcaseContext.IsMounted, exactly like the other mode-aware catalogs:
// the offline catalog answers while a briefcase is mounted, the online one otherwise.

internal sealed class ModeAwareOrganizationCatalog : IOrganizationCatalog
{
    private readonly IBriefcaseContext _briefcase;
    private readonly IOrganizationCatalog _online;
    private readonly IOrganizationCatalog _offline;

    public ModeAwareOrganizationCatalog(
        IBriefcaseContext briefcase, IOrganizationCatalog online, IOrganizationCatalog offline)
    {
        _briefcase = briefcase;
        _online = online;
        _offline = offline;
    }

    /// <summary>
    /// The mount state is read on every call rather than cached, so mounting or unmounting takes
    /// effect on the next request with no re-resolution.
    /// </summary>
    public Task<IReadOnlyList<OrganizationInfo>> GetOrganizationsAsync(CancellationToken cancellationToken = default)
        => (_briefcase.IsMounted ? _offline : _online).GetOrganizationsAsync(cancellationToken);
}

internal sealed class ModeAwareLayoutCatalog : ILayoutCatalog
{
    private readonly IBriefcaseContext _briefcase;
    private readonly ILayoutCatalog _online;
    private readonly ILayoutCatalog _offline;

    public ModeAwareLayoutCatalog(
        IBriefcaseContext briefcase, ILayoutCatalog online, ILayoutCatalog offline)
    {
        _briefcase = briefcase;
        _online = online;
        _offline = offline;
    }

    /// <summary>
    /// Like the organization catalog, this picks offline or online per call from IsMounted.
    /// </summary>
    public Task<IReadOnlyList<LayoutListItem>> GetLayoutsAsync(CancellationToken cancellationToken = default)
        => (_briefcase.IsMounted ? _offline : _online).GetLayoutsAsync(cancellationToken);
}

/// <summary>
/// Resolves the Desktop ONLINE <see cref="DesktopOrganizationCatalog"/> from a fresh
/// scope PER CALL, so a long-lived caller never holds on to a disposed scoped catalog
/// across requests.
/// </summary>
internal sealed class ScopedDesktopOrganizationCatalog : IOrganizationCatalog
{
    private readonly IServiceScopeFactory _scopes;

    /// <summary>
    /// Only the scope factory is held, so this wrapper can live longer than any scope.
    /// </summary>
    public ScopedDesktopOrganizationCatalog(IServiceScopeFactory scopes) => _scopes = scopes;

    public async Task<IReadOnlyList<OrganizationInfo>> GetOrganizationsAsync(CancellationToken cancellationToken = default)
    {
        // The scope is disposed when the method returns, after the awaited call finishes; awaiting
        // inside the using is what keeps the catalog alive for the whole query.
        using var scope = _scopes.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<DesktopOrganizationCatalog>()
            .GetOrganizationsAsync(cancellationToken);
    }
}

/// <summary>
/// See <see cref="ScopedDesktopOrganizationCatalog"/> — same fresh scope per call for
/// the ONLINE layout count.
/// </summary>
internal sealed class ScopedDesktopLayoutCatalog : ILayoutCatalog
{
    private readonly IServiceScopeFactory _scopes;

    public ScopedDesktopLayoutCatalog(IServiceScopeFactory scopes) => _scopes = scopes;

    public async Task<IReadOnlyList<LayoutListItem>> GetLayoutsAsync(CancellationToken cancellationToken = default)
    {
        // This creates a new scope and a new DesktopLayoutCatalog per call, with nothing shared
        // between calls.
        using var scope = _scopes.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<DesktopLayoutCatalog>()
            .GetLayoutsAsync(cancellationToken);
    }
}
