using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.Services;

/// <summary>Read-only layout-scoped roster (rolling stock + consists), cloud online / embedded offline.</summary>
public interface IRosterCatalog
{
    /// <summary>
    /// Rolling stock and consists are listed by separate calls.
    /// </summary>
    Task<IReadOnlyList<RosterItem>> ListRollingStockAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RosterConsist>> ListConsistsAsync(CancellationToken cancellationToken = default);
}
