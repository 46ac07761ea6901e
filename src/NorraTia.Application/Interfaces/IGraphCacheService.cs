/*
 * Caches a track graph and a derived snapshot per layout id, each stored with its owning
 * organization id.
 */
using NorraTia.Domain.Topology;

namespace NorraTia.Application.Interfaces;

public interface IGraphCacheService
{
    void Store(Guid layoutId, Guid organizationId, TrackGraph graph);
    void StoreSnapshot(Guid layoutId, Guid organizationId, DerivedGraphSnapshot snapshot);
    TrackGraph Get(Guid layoutId, Guid expectedOrganizationId);
    DerivedGraphSnapshot? GetSnapshot(Guid layoutId, Guid expectedOrganizationId);

    /// <summary>
    /// Unlike Get and GetSnapshot, looks up by layout id alone.
    /// </summary>
    TrackGraph? GetEngineInternal(Guid layoutId);

    void Remove(Guid layoutId);
}
