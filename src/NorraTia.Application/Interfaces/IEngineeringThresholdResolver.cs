using NorraTia.Domain.Entities.RailCommand.Engineering;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Resolves era-specific operating thresholds from the
/// <c>EngineeringThresholdByEra</c> table.
///
/// A Grade Indicator, a Gauging constraint, an interchange clearance or a
/// curve-speed limit is never a global number; it depends on which era the
/// route is currently running under. The resolver is the single
/// entry point every engineering surface must use so the band -> colour
/// mapping stays uniform across the product.
///
/// Resolution order for a given eraCode:
///   1. tenant-specific row (when tenantId is supplied and one exists)
///   2. the global row (TenantId null)
///   3. null
/// </summary>
public interface IEngineeringThresholdResolver
{
    /// <summary>
    /// Resolve the band set for one band kind under one era. Returns null
    /// if no global row exists for the pair.
    /// </summary>
    Task<EngineeringThresholdByEra?> ResolveAsync(
        string eraCode,
        EngineeringBandKind bandKind,
        Guid? tenantId,
        CancellationToken ct = default);

    /// <summary>
    /// Resolve the complete band set for an era, keyed by band kind. Each
    /// band kind is independent; a missing row for one kind does not affect
    /// the others.
    /// </summary>
    Task<IReadOnlyDictionary<EngineeringBandKind, EngineeringThresholdByEra>> ResolveAllForEraAsync(
        string eraCode,
        Guid? tenantId,
        CancellationToken ct = default);

    /// <summary>
    /// Classify a numeric value against one band set. Returns null when the
    /// value does not fit any band. The UI calls this once per cell.
    /// </summary>
    string? ClassifyBand(EngineeringThresholdByEra band, decimal value);

    /// <summary>
    /// Id of the feet-based <c>RailDefectEra</c> of this name, or null when none stands.
    /// </summary>
    Task<Guid?> ResolveEraIdForFeetAsync(string eraName, CancellationToken ct = default);

    /// <summary>
    /// The rail-defect limits of one era keyed by band kind; empty when the era is null or has
    /// no rows.
    /// </summary>
    Task<IReadOnlyDictionary<EngineeringBandKind, RailDefectThreshold>> GetThresholdsForEraAsync(
        Guid? eraId,
        CancellationToken ct = default);
}
