using NorraTia.Domain.Topology;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Façade entry point for derived-graph consumers. Wraps the cache+invalidation
/// service with a snapshot-stable read API and is implemented in
/// <c>NorraTia.Infrastructure.Services.DerivedGraphProvider</c>. Named
/// interface (rather than the cache directly) so consumers — simulation, engine,
/// dispatch, future async derivation — are independent of cache backend choice.
/// </summary>
public interface IDerivedGraphProvider
{
    /// <summary>
    /// Returns the current derived graph for the layout. Bare TrackGraph for the
    /// common case; consumers that need integrity status use
    /// <see cref="GetSnapshotAsync"/> instead.
    /// </summary>
    Task<TrackGraph> GetCurrentAsync(System.Guid layoutId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the current derived graph alongside its integrity status and the
    /// rendering generation it was built against. Use this when the consumer
    /// needs to know whether the graph is trustworthy.
    /// </summary>
    Task<DerivedGraphSnapshot> GetSnapshotAsync(System.Guid layoutId, CancellationToken cancellationToken = default);
}
