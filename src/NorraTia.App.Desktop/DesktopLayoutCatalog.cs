using NorraTia.App.Services;
using NorraTia.Application.Common;
using NorraTia.Application.Queries.RailCommand;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// Desktop local-mode <see cref="ILayoutCatalog"/>. Reads the layouts via
/// <see cref="GetRcLayoutsQuery"/> (routed through the local
/// <see cref="IDispatcher"/>) — never the backend API.
/// </summary>
internal sealed class DesktopLayoutCatalog : ILayoutCatalog
{
    private readonly IDispatcher _dispatcher;

    public DesktopLayoutCatalog(IDispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    public async Task<IReadOnlyList<LayoutListItem>> GetLayoutsAsync(
        CancellationToken cancellationToken = default)
    {
        // Goes through the dispatcher only, with no backend HTTP call, so listing works in local
        // mode.
        var layouts = await _dispatcher.QueryAsync(new GetRcLayoutsQuery(), cancellationToken);

        // Only id, name and scale reach the list; other layout fields are dropped.
        return layouts
            .Select(l => new LayoutListItem(l.Id, l.Name, l.Scale))
            .ToList();
    }
}
