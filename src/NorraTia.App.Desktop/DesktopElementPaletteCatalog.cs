/*
 * Turns the element-type catalog's entries into the palette's view records synchronously and
 * returns them in an already-completed task. Any exception while reading or converting the entries
 * produces an empty palette instead of reaching the caller.
 */
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Application.Interfaces;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// Desktop local-mode <see cref="IElementPaletteCatalog"/>. Exposes the
/// <see cref="IElementTypeCatalog"/> entries as the UI-friendly
/// <see cref="ElementTypeView"/>; on failure the palette is empty.
/// </summary>
internal sealed class DesktopElementPaletteCatalog : IElementPaletteCatalog
{
    private readonly IElementTypeCatalog _catalog;

    public DesktopElementPaletteCatalog(IElementTypeCatalog catalog)
    {
        _catalog = catalog;
    }

    public Task<IReadOnlyList<ElementTypeView>> GetElementTypesAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            // ToList runs inside the try, so exceptions thrown while enumerating GetAll's results
            // are caught here rather than later in the caller.
            var types = _catalog.GetAll()
                .Select(e => new ElementTypeView(
                    e.Id, e.Code, e.Band, e.DisplayName, e.IsTrackElement, e.DefaultZIndex, e.ConfigSchema))
                .ToList();
            return Task.FromResult<IReadOnlyList<ElementTypeView>>(types);
        }
        catch (Exception)
        {
            return Task.FromResult<IReadOnlyList<ElementTypeView>>(Array.Empty<ElementTypeView>());
        }
    }
}
