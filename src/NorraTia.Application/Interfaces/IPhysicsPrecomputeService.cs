using NorraTia.Application.Services.Physics;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service that ensures RollingStockDynamicsProfile cache rows are populated
/// from the equipment's DynamicsRating component.
/// </summary>
public interface IPhysicsPrecomputeService
{
    /// <summary>
    /// Compute and persist dynamics profile for a piece of rolling stock.
    /// </summary>
    Task<PhysicsPrecomputeResult> PrecomputeAsync(
        Guid rollingStockId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Compute and persist dynamics profile for a newly-created piece of rolling
    /// stock.
    /// </summary>
    Task<PhysicsPrecomputeResult> CreateProfileAsync(
        Guid rollingStockId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Forces a recompute for a specific equipment.
    /// </summary>
    Task<PhysicsPrecomputeResult> RecomputeAsync(
        Guid rollingStockId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Recompute the profile only when the stored row is stale or doesn't exist.
    /// </summary>
    Task<PhysicsPrecomputeResult> RecomputeIfStaleAsync(
        Guid rollingStockId, CancellationToken cancellationToken = default);
}
