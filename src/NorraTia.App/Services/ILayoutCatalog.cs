using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.Services;

/// <summary>
/// Read-only layout catalog. Cloud
/// implementations hit the REST endpoint; offline implementations query the
/// local briefcase store. View-models consume only this surface.
/// </summary>
public interface ILayoutCatalog
{
    /// <summary>Layouts visible to the current user, with era-grouping fields and last-used fallback metadata.</summary>
    Task<IReadOnlyList<LayoutListItem>> GetLayoutsAsync(CancellationToken cancellationToken = default);
}
