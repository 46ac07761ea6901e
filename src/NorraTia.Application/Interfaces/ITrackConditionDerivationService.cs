using NorraTia.Application.Services;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Probabilistically derives <see cref="Domain.Simulation.TrackCondition"/> rows
/// for a layout from its <see cref="Domain.Topology.InfrastructureFeature"/> rows,
/// weighted by era. Idempotent — re-running for the same layout/era/tenant
/// soft-deletes prior derived rows.
/// </summary>
public interface ITrackConditionDerivationService
{
    /// <summary>
    /// Pass a null tenantId to derive with no tenant scope. The doc comment's soft-delete of
    /// earlier rows keys on the same layout, era and tenant values.
    /// </summary>
    Task<TrackConditionDerivationResult> DeriveForLayoutAsync(
        Guid layoutId,
        string eraCode,
        Guid? tenantId,
        CancellationToken ct = default);
}
