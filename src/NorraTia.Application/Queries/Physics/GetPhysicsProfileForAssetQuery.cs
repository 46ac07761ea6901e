/*
 * Returns the physics profile of one rolling-stock asset as a flat DTO, scoped to the current
 * tenant and excluding soft-deleted profiles. The handler looks the profile up through a generic
 * repository and copies its fields into PhysicsProfileDto one for one, keeping curve data as raw
 * JSON strings. Null comes back in three cases: no current tenant, no matching profile, or any
 * exception during the lookup or mapping, which is logged. A caller therefore cannot tell a
 * failure from an absent profile by the result alone.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Queries.Physics;

/// <summary>
/// Read the <see cref="PhysicsProfile"/> attached to a rolling-stock
/// asset. Null when the asset has no profile yet.
/// </summary>
public sealed class GetPhysicsProfileForAssetQuery : IQuery<PhysicsProfileDto?>
{
    /// <summary>
    /// The asset id is fixed at construction; AssetId has no setter, so a query instance cannot be
    /// pointed at another asset.
    /// </summary>
    public GetPhysicsProfileForAssetQuery(Guid assetId)
    {
        AssetId = assetId;
    }

    public Guid AssetId { get; }
}

/// <summary>
/// Every field after the first six is nullable, so a value the profile lacks passes through as null
/// rather than turning into zero.
/// </summary>
public sealed class PhysicsProfileDto
{
    public Guid PhysicsProfileId { get; set; }
    public Guid RollingStockId { get; set; }
    public PhysicsProfileKind Kind { get; set; }
    public PhysicsProfileSource Source { get; set; }
    public int Version { get; set; }
    public bool NeedsRecompute { get; set; }

    public decimal? DavisA { get; set; }
    public decimal? DavisB { get; set; }
    public decimal? DavisC { get; set; }
    public int? BrakeShoeForcePerPsi { get; set; }
    public string? CouplerType { get; set; }
    public string? TruckType { get; set; }

    public int? StartingTeLbf { get; set; }
    public int? ContinuousTeLbf { get; set; }
    public decimal? TransitionSpeedMph { get; set; }
    public int? Horsepower { get; set; }
    public int? WeightOnDriversLbs { get; set; }
    public decimal? AdhesionCoefficient { get; set; }
    public int? DynamicBrakeMaxLbf { get; set; }
    public int? IndependentBrakeMaxLbf { get; set; }

    public decimal? DriverDiameterInches { get; set; }
    public decimal? CylinderBoreInches { get; set; }
    public decimal? CylinderStrokeInches { get; set; }
    public int? BoilerPressurePsi { get; set; }
    public decimal? FactorOfAdhesion { get; set; }

    /// <summary>
    /// Curve and notch data stay as the JSON text stored on the profile; nothing here parses or
    /// checks it.
    /// </summary>
    public string? EmptyResistanceCurveJson { get; set; }
    public string? LoadedResistanceCurveJson { get; set; }
    public string? TractiveEffortCurveJson { get; set; }
    public string? BrakeForceCurveJson { get; set; }
    public string? NotchTeFractionsJson { get; set; }
    /// <summary>
    /// OverriddenFields is copied as a plain string, with no interpretation.
    /// </summary>
    public string? OverriddenFields { get; set; }
}

/// <summary>
/// The repository is only queried once the tenant service has produced a tenant id.
/// </summary>
public sealed class GetPhysicsProfileForAssetQueryHandler
    : IQueryHandler<GetPhysicsProfileForAssetQuery, PhysicsProfileDto?>
{
    private readonly IRepository<PhysicsProfile> _profiles;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetPhysicsProfileForAssetQueryHandler> _logger;

    public GetPhysicsProfileForAssetQueryHandler(
        IRepository<PhysicsProfile> profiles,
        ITenantService tenantService,
        ILogger<GetPhysicsProfileForAssetQueryHandler> logger)
    {
        _profiles = profiles;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<PhysicsProfileDto?> HandleAsync(
        GetPhysicsProfileForAssetQuery query,
        CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        if (tenantId == null)
            return null;

        try
        {
            // The predicate combines asset id, tenant and DeletedAt == null, so a profile for the
            // same asset in another organization, or a deleted one, counts as absent.
            var profile = await _profiles.SingleOrDefaultAsync(
                p => p.RollingStockId == query.AssetId
                     && p.OrganizationId == tenantId.Value
                     && p.DeletedAt == null,
                cancellationToken);
            if (profile == null)
                return null;

            // Each DTO property takes the entity value of the same name; no units are converted
            // and no defaults are filled in.
            return new PhysicsProfileDto
            {
                PhysicsProfileId = profile.Id,
                RollingStockId = profile.RollingStockId,
                Kind = profile.Kind,
                Source = profile.Source,
                Version = profile.Version,
                NeedsRecompute = profile.NeedsRecompute,

                DavisA = profile.DavisA,
                DavisB = profile.DavisB,
                DavisC = profile.DavisC,
                BrakeShoeForcePerPsi = profile.BrakeShoeForcePerPsi,
                CouplerType = profile.CouplerType,
                TruckType = profile.TruckType,

                StartingTeLbf = profile.StartingTeLbf,
                ContinuousTeLbf = profile.ContinuousTeLbf,
                TransitionSpeedMph = profile.TransitionSpeedMph,
                Horsepower = profile.Horsepower,
                WeightOnDriversLbs = profile.WeightOnDriversLbs,
                AdhesionCoefficient = profile.AdhesionCoefficient,
                DynamicBrakeMaxLbf = profile.DynamicBrakeMaxLbf,
                IndependentBrakeMaxLbf = profile.IndependentBrakeMaxLbf,

                DriverDiameterInches = profile.DriverDiameterInches,
                CylinderBoreInches = profile.CylinderBoreInches,
                CylinderStrokeInches = profile.CylinderStrokeInches,
                BoilerPressurePsi = profile.BoilerPressurePsi,
                FactorOfAdhesion = profile.FactorOfAdhesion,

                EmptyResistanceCurveJson = profile.EmptyResistanceCurveJson,
                LoadedResistanceCurveJson = profile.LoadedResistanceCurveJson,
                TractiveEffortCurveJson = profile.TractiveEffortCurveJson,
                BrakeForceCurveJson = profile.BrakeForceCurveJson,
                NotchTeFractionsJson = profile.NotchTeFractionsJson,

                OverriddenFields = profile.OverriddenFields
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reading physics profile for asset {AssetId}", query.AssetId);
            // The exception and asset id are kept only in the log.
            return null;
        }
    }
}
