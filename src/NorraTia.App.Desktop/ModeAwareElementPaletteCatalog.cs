using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;

namespace NorraTia.App.Desktop.Hosting;

// Retargeting for the catalog-intent picker: the editor's enabled placement types.
// The offline catalog answers while a briefcase is mounted, the online one otherwise.

internal sealed class ModeAwareElementPaletteCatalog : IElementPaletteCatalog
{
    private readonly IBriefcaseContext _briefcase;
    private readonly IElementPaletteCatalog _online;
    private readonly IElementPaletteCatalog _offline;

    public ModeAwareElementPaletteCatalog(
        IBriefcaseContext briefcase, IElementPaletteCatalog online, IElementPaletteCatalog offline)
    {
        _briefcase = briefcase;
        _online = online;
        _offline = offline;
    }

    /// <summary>
    /// The placement types shown depend on the mount state at the moment of the call, so a cached
    /// palette can go stale after a mount change.
    /// </summary>
    public Task<IReadOnlyList<ElementTypeView>> GetElementTypesAsync(
        CancellationToken cancellationToken = default)
        => (_briefcase.IsMounted ? _offline : _online).GetElementTypesAsync(cancellationToken);
}
