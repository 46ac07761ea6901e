using System;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.Services;

/// <summary>Yard occupancy and track detail (hardware alignment §16.4 — read backend exists).</summary>
public interface IYardmasterCatalog
{
    /// <summary>
    /// A null yardLocationId names no single yard.
    /// </summary>
    Task<YardSnapshot> GetYardAsync(Guid layoutId, Guid? yardLocationId = null, CancellationToken cancellationToken = default);
    Task<YardTrackDetail> GetTrackDetailAsync(Guid layoutId, Guid trackId, CancellationToken cancellationToken = default);
}
