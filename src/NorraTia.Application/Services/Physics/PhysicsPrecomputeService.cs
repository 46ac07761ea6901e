/*
 * Creates or refreshes the stored physics profile for one rolling-stock asset. The public methods
 * load the asset and any existing profile, then send the work to CreateInternalAsync or
 * RecomputeInternalAsync. When an asset or profile is missing, or a profile is already current,
 * they return a skipped result. Creation picks a profile kind from the asset type and builds a
 * car, diesel or steam profile. Each value comes from the asset's own specs, then from
 * class-default rows picked by SelectMostSpecific, then from fixed constants. Recompute re-derives
 * Davis coefficients and curves only for car profiles; both paths persist through a repository
 * call followed by a unit-of-work commit.
 */
using System.Linq.Expressions;
using System.Text.Json;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Services.Physics;

/// <summary>Auto-create + recompute pipeline for asset PhysicsProfiles at asset create time.</summary>
public sealed class PhysicsPrecomputeService : IPhysicsPrecomputeService
{
    /// <summary>
    /// Nine ascending notch fractions from 0.0 to 1.00. They are used by the diesel builder
    /// whenever the class default has no notch JSON or ParseNotchFractions rejects it.
    /// </summary>
    private static readonly double[] DefaultNotchTeFractions = [0.0, 0.12, 0.22, 0.35, 0.50, 0.65, 0.75, 0.87, 1.00];

    private readonly IUnitOfWork _unitOfWork;
    private readonly IRepository<PhysicsProfile> _profiles;
    private readonly IRepository<PhysicsClassDefault> _classDefaults;
    private readonly ILogger<PhysicsPrecomputeService> _logger;

    public PhysicsPrecomputeService(
        IUnitOfWork unitOfWork,
        IRepository<PhysicsProfile> profiles,
        IRepository<PhysicsClassDefault> classDefaults,
        ILogger<PhysicsPrecomputeService> logger)
    {
        // Null guards make a misconfigured container fail when the service is constructed rather
        // than on the first precompute call.
        _unitOfWork = unitOfWork ?? throw new ArgumentNullException(nameof(unitOfWork));
        _profiles = profiles ?? throw new ArgumentNullException(nameof(profiles));
        _classDefaults = classDefaults ?? throw new ArgumentNullException(nameof(classDefaults));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public async Task<PhysicsPrecomputeResult> PrecomputeAsync(
        Guid rollingStockId,
        CancellationToken cancellationToken = default)
    {
        // Upsert entry point: a missing asset yields a skipped result, and otherwise the presence
        // of a profile decides between create and recompute.
        var asset = await _unitOfWork.RollingStocks.GetByIdWithDetailsAsync(rollingStockId, cancellationToken).ConfigureAwait(false);
        if (asset is null)
        {
            return PhysicsPrecomputeResult.ForSkipped($"RollingStock {rollingStockId} not found.");
        }

        var existing = await FindProfileAsync(rollingStockId, cancellationToken).ConfigureAwait(false);
        return existing is null
            ? await CreateInternalAsync(asset, cancellationToken).ConfigureAwait(false)
            : await RecomputeInternalAsync(asset, existing, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<PhysicsPrecomputeResult> CreateProfileAsync(
        Guid rollingStockId,
        CancellationToken cancellationToken = default)
    {
        var asset = await _unitOfWork.RollingStocks.GetByIdWithDetailsAsync(rollingStockId, cancellationToken).ConfigureAwait(false);
        if (asset is null)
        {
            return PhysicsPrecomputeResult.ForSkipped($"RollingStock {rollingStockId} not found.");
        }

        var existing = await FindProfileAsync(rollingStockId, cancellationToken).ConfigureAwait(false);
        if (existing is not null)
        {
            return PhysicsPrecomputeResult.ForSkipped($"RollingStock {rollingStockId} already has a physics profile.");
        }

        return await CreateInternalAsync(asset, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<PhysicsPrecomputeResult> RecomputeAsync(
        Guid rollingStockId,
        CancellationToken cancellationToken = default)
    {
        var asset = await _unitOfWork.RollingStocks.GetByIdWithDetailsAsync(rollingStockId, cancellationToken).ConfigureAwait(false);
        if (asset is null)
        {
            return PhysicsPrecomputeResult.ForSkipped($"RollingStock {rollingStockId} not found.");
        }

        var existing = await FindProfileAsync(rollingStockId, cancellationToken).ConfigureAwait(false);
        if (existing is null)
        {
            return PhysicsPrecomputeResult.ForSkipped($"RollingStock {rollingStockId} has no physics profile to recompute.");
        }

        return await RecomputeInternalAsync(asset, existing, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<PhysicsPrecomputeResult> RecomputeIfStaleAsync(
        Guid rollingStockId,
        CancellationToken cancellationToken = default)
    {
        // The profile is checked before the asset is loaded, so the asset query is skipped
        // entirely when there is no profile or it does not need recomputing.
        var existing = await FindProfileAsync(rollingStockId, cancellationToken).ConfigureAwait(false);
        if (existing is null)
        {
            return PhysicsPrecomputeResult.ForSkipped($"RollingStock {rollingStockId} has no physics profile.");
        }

        if (!existing.NeedsRecompute)
        {
            return PhysicsPrecomputeResult.ForSkipped(
                $"Physics profile for {rollingStockId} is already at schema v{1}.");
        }

        var asset = await _unitOfWork.RollingStocks.GetByIdWithDetailsAsync(rollingStockId, cancellationToken).ConfigureAwait(false);
        if (asset is null)
        {
            return PhysicsPrecomputeResult.ForSkipped($"RollingStock {rollingStockId} not found.");
        }

        return await RecomputeInternalAsync(asset, existing, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by PrecomputeAsync and CreateProfileAsync after they have confirmed that no profile
    /// exists yet.
    /// </summary>
    private async Task<PhysicsPrecomputeResult> CreateInternalAsync(RollingStock asset, CancellationToken cancellationToken)
    {
        var kind = ResolveKind(asset);
        var profile = await BuildProfileAsync(asset, kind, cancellationToken).ConfigureAwait(false);

        // AddAsync only stages the profile; nothing is persisted until CommitAsync runs on the
        // unit of work.
        await _profiles.AddAsync(profile, cancellationToken).ConfigureAwait(false);
        await _unitOfWork.CommitAsync(cancellationToken).ConfigureAwait(false);

        _logger.LogInformation(
            "Created {Kind} physics profile {ProfileId} for RollingStock {AssetId} (source={Source})",
            kind,
            profile.Id,
            asset.Id,
            profile.Source);

        return PhysicsPrecomputeResult.ForCreated(profile);
    }

    private async Task<PhysicsPrecomputeResult> RecomputeInternalAsync(
        RollingStock asset,
        PhysicsProfile existing,
        CancellationToken cancellationToken)
    {
        // Only car profiles have their physics re-derived; diesel and steam profiles keep their
        // stored values and at most get the schema bump below. The source is written as
        // ClassDefault here even when creation had marked it DerivedFromDetailedData.
        if (existing.Kind == PhysicsProfileKind.Car)
        {
            var defaults = await LoadCarDefaultsAsync(asset, cancellationToken).ConfigureAwait(false);
            var davis = ResolveCarDavis(asset, defaults);
            existing.ApplyRecomputedDavis(davis.DavisA, davis.DavisB, davis.DavisC, PhysicsProfileSource.ClassDefault);
            existing.BakeResistanceCurves(davis.EmptyWeightTons, davis.LoadedWeightTons);
            // The pattern is false for null as well as zero or negative values, so in those cases
            // no brake force curve is baked.
            if (existing.BrakeShoeForcePerPsi is > 0)
            {
                existing.BakeBrakeForceCurve(26);
            }
        }

        // Checked after the car recompute so the bump reflects the state left by the steps above;
        // a profile already current keeps its version.
        if (existing.NeedsRecompute)
        {
            existing.BumpSchemaVersion(1);
        }

        await _profiles.UpdateAsync(existing, cancellationToken).ConfigureAwait(false);
        await _unitOfWork.CommitAsync(cancellationToken).ConfigureAwait(false);

        _logger.LogInformation(
            "Recomputed {Kind} physics profile {ProfileId} for RollingStock {AssetId} (source={Source})",
            existing.Kind,
            existing.Id,
            asset.Id,
            existing.Source);

        return PhysicsPrecomputeResult.ForRecomputed(existing);
    }

    private async Task<PhysicsProfile> BuildProfileAsync(
        RollingStock asset,
        PhysicsProfileKind kind,
        CancellationToken cancellationToken)
    {
        // ResolveKind only yields these three kinds, so the throwing arm is reached only if a new
        // enum value is passed in directly.
        return kind switch
        {
            PhysicsProfileKind.Car => await BuildCarProfileAsync(asset, cancellationToken).ConfigureAwait(false),
            PhysicsProfileKind.DieselLoco => await BuildDieselProfileAsync(asset, cancellationToken).ConfigureAwait(false),
            PhysicsProfileKind.SteamLoco => await BuildSteamProfileAsync(asset, cancellationToken).ConfigureAwait(false),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown physics profile kind.")
        };
    }

    private async Task<PhysicsProfile> BuildCarProfileAsync(RollingStock asset, CancellationToken cancellationToken)
    {
        // LoadCarDefaultsAsync throws when no car default row matches, so car creation fails with
        // an exception rather than a skipped result.
        var defaults = await LoadCarDefaultsAsync(asset, cancellationToken).ConfigureAwait(false);
        var davis = ResolveCarDavis(asset, defaults);

        var profile = PhysicsProfile.CreateCarProfile(
            organizationId: asset.OrganizationId,
            rollingStockId: asset.Id,
            davisA: davis.DavisA,
            davisB: davis.DavisB,
            davisC: davis.DavisC,
            brakeShoeForcePerPsi: davis.BrakeShoeForcePerPsi,
            couplerType: asset.CouplerType,
            truckType: asset.TruckType,
            source: davis.DerivedFromDetailedData
                ? PhysicsProfileSource.DerivedFromDetailedData
                : PhysicsProfileSource.ClassDefault);

        profile.BakeResistanceCurves(davis.EmptyWeightTons, davis.LoadedWeightTons);
        if (davis.BrakeShoeForcePerPsi > 0)
        {
            profile.BakeBrakeForceCurve(26);
        }

        return profile;
    }

    private async Task<PhysicsProfile> BuildDieselProfileAsync(RollingStock asset, CancellationToken cancellationToken)
    {
        var defaults = await SelectLocoDefaultAsync(asset, cancellationToken).ConfigureAwait(false);

        // Each value falls back from the asset, to the class default, to a constant. Example: an
        // asset StartingTeLbf of null with a default of 60000 gives 60000, and with no continuous
        // value on either, continuousTe also becomes 60000.
        var startingTe = asset.StartingTeLbf ?? defaults?.StartingTeLbf ?? 0;
        var continuousTe = asset.ContinuousTeLbf ?? defaults?.ContinuousTeLbf ?? startingTe;
        var transitionSpeed = asset.TransitionSpeedMph ?? defaults?.TransitionSpeedMph ?? 10m;
        var horsepower = asset.HorsepowerRating ?? defaults?.Horsepower ?? 1;
        var weightOnDrivers = asset.WeightOnDriversLbs ?? defaults?.WeightOnDriversLbs ?? 0;
        var adhesion = asset.AdhesionCoefficient ?? defaults?.AdhesionCoefficient ?? 0.25m;
        // Dynamic and independent brake limits have no asset-level field here, so they come only
        // from the class default or become 0.
        var dynamicBrakeMax = defaults?.DynamicBrakeMaxLbf ?? 0;
        var independentBrakeMax = defaults?.IndependentBrakeMaxLbf ?? 0;
        var notchFractions = ParseNotchFractions(defaults?.NotchTeFractionsJson) ?? DefaultNotchTeFractions;

        // Both starting tractive effort and horsepower must be on the asset itself; values filled
        // in from defaults do not count as detailed.
        var hasDetailedSpecs = asset.StartingTeLbf.HasValue && asset.HorsepowerRating.HasValue;
        var source = hasDetailedSpecs ? PhysicsProfileSource.DerivedFromDetailedData : PhysicsProfileSource.ClassDefault;

        var profile = PhysicsProfile.CreateDieselLocoProfile(
            organizationId: asset.OrganizationId,
            rollingStockId: asset.Id,
            startingTeLbf: startingTe,
            continuousTeLbf: continuousTe,
            transitionSpeedMph: transitionSpeed <= 0 ? 10m : transitionSpeed,
            horsepower: horsepower <= 0 ? 1 : horsepower,
            weightOnDriversLbs: weightOnDrivers,
            adhesionCoefficient: adhesion,
            dynamicBrakeMaxLbf: dynamicBrakeMax,
            independentBrakeMaxLbf: independentBrakeMax,
            notchTeFractions: notchFractions,
            source: source);

        // The tractive effort curve is baked after construction so it uses the values passed to
        // the factory.
        profile.BakeTractiveEffortCurve();
        return profile;
    }

    private async Task<PhysicsProfile> BuildSteamProfileAsync(RollingStock asset, CancellationToken cancellationToken)
    {
        var defaults = await SelectLocoDefaultAsync(asset, cancellationToken).ConfigureAwait(false);

        var startingTe = asset.StartingTeLbf ?? defaults?.StartingTeLbf ?? 0;
        // Driver diameter, bore, stroke, boiler pressure and adhesion come only from the asset or
        // constants. Only starting tractive effort and weight on drivers consult the class
        // default.
        var diameter = asset.DriverDiameterInches ?? 62m;
        var bore = asset.CylinderBoreInches ?? 1m;
        var stroke = asset.CylinderStrokeInches ?? 1m;
        var pressure = asset.BoilerPressurePsi ?? 1;
        var adhesion = asset.FactorOfAdhesion ?? 0.40m;
        var weightOnDrivers = asset.WeightOnDriversLbs ?? defaults?.WeightOnDriversLbs ?? 0;

        // Stroke and boiler pressure are not part of this test; bore plus driver diameter on the
        // asset is enough for DerivedFromDetailedData.
        var hasDetailedSpecs = (asset.CylinderBoreInches is not null) && (asset.DriverDiameterInches is not null);
        var source = hasDetailedSpecs ? PhysicsProfileSource.DerivedFromDetailedData : PhysicsProfileSource.ClassDefault;

        // Unlike the car and diesel builders, no curve is baked on the steam profile before it is
        // returned.
        return PhysicsProfile.CreateSteamLocoProfile(
            organizationId: asset.OrganizationId,
            rollingStockId: asset.Id,
            startingTeLbf: startingTe,
            driverDiameterInches: diameter <= 0 ? 1m : diameter,
            cylinderBoreInches: bore <= 0 ? 1m : bore,
            cylinderStrokeInches: stroke <= 0 ? 1m : stroke,
            boilerPressurePsi: pressure <= 0 ? 1 : pressure,
            factorOfAdhesion: adhesion,
            weightOnDriversLbs: weightOnDrivers,
            source: source);
    }

    /// <summary>
    /// Both the loaded and the possibly-null empty default are handed to the calculator together
    /// with the asset.
    /// </summary>
    private DavisCoefficientCalculator.DavisResult ResolveCarDavis(NorraTia.Domain.Entities.RollingStock asset, (PhysicsClassDefault? loaded, PhysicsClassDefault? empty) defaults)
{
    return DavisCoefficientCalculator.FromClassDefault(defaults.loaded, defaults.empty, asset);
}

private async Task<(PhysicsClassDefault? loaded, PhysicsClassDefault? empty)> LoadCarDefaultsAsync(NorraTia.Domain.Entities.RollingStock asset, CancellationToken cancellationToken)
{
    // Car sub-type stenciling — prefer sub-type code, fall back to legacy subTypeOverride, then aarType.
    var subTypeCode = ResolveCarSubTypeCode(asset);

    // The store query filters on kind and exact sub-type code. The era test runs on the fetched
    // rows because AppliesToEra is an entity method.
    var matches = (await _classDefaults.FindAsync(
        d => d.Kind == NorraTia.Domain.Enums.PhysicsProfileKind.Car && d.SubTypeCode == subTypeCode,
        cancellationToken).ConfigureAwait(false))
        .Where(d => d.AppliesToEra(asset.IntroducedEra))
        .ToList();

    // Rows flagged IsLoaded true are preferred. If none exist, any matching row, including one
    // flagged empty or unflagged, serves as the loaded default.
    var loaded = SelectMostSpecific(matches.Where(d => d.IsLoaded == true), asset) ?? SelectMostSpecific(matches, asset);
    if (loaded is null)
    {
        throw new InvalidOperationException(
            $"No PhysicsClassDefault car row found for sub-type '{subTypeCode}' " +
            $"(asset {asset.Id}, era {asset.IntroducedEra}). Seed a default or author the asset's specs.");
    }

    // The empty default comes only from rows explicitly flagged IsLoaded false and may be null.
    var empty = SelectMostSpecific(matches.Where(d => d.IsLoaded == false), asset);
    return (loaded, empty);
}

private async Task<PhysicsClassDefault?> SelectLocoDefaultAsync(NorraTia.Domain.Entities.RollingStock asset, CancellationToken cancellationToken)
{
    // With no class code the method returns null, and the diesel and steam builders fall back to
    // asset values and their own constants.
    var code = asset.LocomotiveClassCode;
    if (string.IsNullOrWhiteSpace(code))
    {
        return null;
    }

    // The code is trimmed and upper-cased before the equality test; unlike the car query, no Kind
    // filter is applied.
    var normalized = code.Trim().ToUpperInvariant();
    var matches = (await _classDefaults.FindAsync(
        d => d.LocomotiveClassCode == normalized,
        cancellationToken).ConfigureAwait(false))
        .Where(d => d.AppliesToEra(asset.IntroducedEra))
        .ToList();

    return SelectMostSpecific(matches, asset);
}

/// <summary>
/// Priority is a layout-scoped row for the asset's organization, then any row for that
/// organization, then a global row with no organization. Example: rows [global, org, org+layout]
/// return the org+layout row. Ties go to the first row in the order given.
/// </summary>
private static PhysicsClassDefault? SelectMostSpecific(IEnumerable<PhysicsClassDefault> rows, NorraTia.Domain.Entities.RollingStock asset)
{
    var list = rows.ToList();

    // Layout > Org > global, era filter handled upstream.
    var byLayout = list.FirstOrDefault(d => d.OrganizationId == asset.OrganizationId && d.LayoutId is not null);
    if (byLayout is not null)
    {
        return byLayout;
    }

    var byOrg = list.FirstOrDefault(d => d.OrganizationId == asset.OrganizationId);
    if (byOrg is not null)
    {
        return byOrg;
    }

    return list.FirstOrDefault(d => d.OrganizationId is null);
}

private static NorraTia.Domain.Enums.PhysicsProfileKind ResolveKind(NorraTia.Domain.Entities.RollingStock asset)
{
    // Electric, generic, Metra and MagicMover types all map to the diesel profile kind; every type
    // not listed becomes a car.
    return asset.Type switch
    {
        RollingStockType.SteamLocomotive => NorraTia.Domain.Enums.PhysicsProfileKind.SteamLoco,
        RollingStockType.DieselLocomotive => NorraTia.Domain.Enums.PhysicsProfileKind.DieselLoco,
        RollingStockType.ElectricLocomotive => NorraTia.Domain.Enums.PhysicsProfileKind.DieselLoco,
        RollingStockType.Locomotive => NorraTia.Domain.Enums.PhysicsProfileKind.DieselLoco,
        RollingStockType.Metra => NorraTia.Domain.Enums.PhysicsProfileKind.DieselLoco,
        RollingStockType.MagicMover => NorraTia.Domain.Enums.PhysicsProfileKind.DieselLoco,
        _ => NorraTia.Domain.Enums.PhysicsProfileKind.Car
    };
}

private static string ResolveCarSubTypeCode(NorraTia.Domain.Entities.RollingStock asset)
{
    // The sources are tried in order: sub-type entity code, then override text, then AAR type,
    // each trimmed and upper-cased. Example: SubType null and SubTypeOverride " gondola " yields
    // "GONDOLA".
    if (!string.IsNullOrWhiteSpace(asset.SubType?.Code))
    {
        return asset.SubType!.Code.Trim().ToUpperInvariant();
    }

    if (!string.IsNullOrWhiteSpace(asset.SubTypeOverride))
    {
        return asset.SubTypeOverride.Trim().ToUpperInvariant();
    }

    if (!string.IsNullOrWhiteSpace(asset.AarType))
    {
        return asset.AarType.Trim().ToUpperInvariant();
    }

    // When no code is authored, the asset type picks a fixed code, and BOXCAR covers every
    // remaining type.
    return asset.Type == NorraTia.Domain.Enums.RollingStockType.Passenger ? "PASSENGER_HW" :
           asset.Type == NorraTia.Domain.Enums.RollingStockType.Caboose ? "CABOOSE" :
           "BOXCAR";
}

/// <summary>
/// Returns null for blank input, malformed JSON, a JSON null, or an array whose length is not nine.
/// Example: "[0,0.5,1]" has three elements, so the caller uses DefaultNotchTeFractions. Only
/// JsonException is caught; other exceptions propagate.
/// </summary>
private static double[]? ParseNotchFractions(string? json)
{
    if (string.IsNullOrWhiteSpace(json))
    {
        return null;
    }

    try
    {
        var parsed = JsonSerializer.Deserialize<double[]>(json);
        return parsed is { Length: 9 } ? parsed : null;
    }
    catch (JsonException)
    {
        return null;
    }
}
    /// <summary>
    /// Every public method looks up the profile here by RollingStockId, before deciding whether to
    /// create, recompute or skip.
    /// </summary>
    private Task<PhysicsProfile?> FindProfileAsync(Guid rollingStockId, CancellationToken cancellationToken)
    {
        return _profiles.SingleOrDefaultAsync(p => p.RollingStockId == rollingStockId, cancellationToken);
    }
}
