using System;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Services.Physics;

/// <summary>
/// Davis coefficient resolver for physics precompute.
/// </summary>
/// <remarks>
/// <para>
/// In v1, the resolver is keyed on the asset's <see cref="PhysicsClassDefault"/> rows:
/// <list type="bullet">
/// <item>Coefficients (<c>DavisA/B/C</c>): taken from the Loaded class-default row,
/// which must carry all three — see <see cref="FromClassDefault"/>.</item>
/// <item>Braking: the Loaded row's <c>BrakeShoeForcePerPsi</c>, falling back to the
/// Empty row's value and finally to 0.</item>
/// <item>Weights: <see cref="RollingStock.LightWeightTons"/> /
/// <see cref="RollingStock.LoadedWeightTons"/> (asset overrides) — fall back to the
/// equivalent <see cref="RollingStock.LightWeightLbs"/> /
/// <see cref="RollingStock.GrossRailLoadLbs"/> converted to tons.</item>
/// <item>Profile-kind weight fallback (TRAIN-PHYSICS-DEFINITIONS.md § Settled B.2.f):
/// when the asset's weight inputs are NULL, Empty falls through to 30 ton and
/// Loaded falls through to 130 ton.</item>
/// </list>
/// </para>
/// <para>
/// <b>Raw-spec derivation (v1.1):</b> <c>TRAIN-PHYSICS-DESIGN.md § 5.1 step 2</c>
/// references AAR Section-S refinement formulae to derive Davis from journal bearing,
/// gage width, truck CoR, coupler center-of-gravity, etc. The formulae themselves
/// are not published in this repository. v1 therefore ships class-default-keyed
/// resolution; raw-spec derivation is tracked as an issue follow-up and would
/// supplement (not replace) this implementation when the formulae are available.
/// </para>
/// </remarks>
public static class DavisCoefficientCalculator
{
    /// <summary>Pounds per ton. Definition: 1 ton = 2000 lbs (short ton, US customary).</summary>
    public static readonly decimal PoundsPerTon = 2000m;

    /// <summary>
    /// Conversion factor between horsepower and tractive effort: tractive effort (lb)
    /// = 375 × horsepower / speed (mph).
    /// </summary>
    public const double HorsepowerToTractiveEffortFactor = 375.0;

    /// <summary>
    /// Resolves Davis coefficients + weights from a class-default pair (Loaded + Empty)
    /// and the asset's own weight overrides. Pure function — no DB, no I/O.
    /// </summary>
    /// <param name="loadedDefault">
    /// The Loaded class-default row. Must carry <c>DavisA/B/C</c>; otherwise an
    /// <see cref="ArgumentException"/> is thrown.
    /// </param>
    /// <param name="emptyDefault">
    /// The Empty class-default row (may be <c>null</c>). Supplies
    /// <c>BrakeShoeForcePerPsi</c> when the Loaded row has none.
    /// </param>
    /// <param name="asset">The persisted rolling-stock row (weight overrides source).</param>
    /// <returns>The resolved Davis coefficients, braking, and asset weights for precompute.</returns>
    public static DavisResult FromClassDefault(
        PhysicsClassDefault loadedDefault,
        PhysicsClassDefault emptyDefault,
        RollingStock asset)
    {
        // Both are required; emptyDefault may be null because it only supplies the brake-shoe
        // fallback below.
        ArgumentNullException.ThrowIfNull(loadedDefault);
        ArgumentNullException.ThrowIfNull(asset);

        // All three coefficients are checked before any weight work, so a row missing even one of
        // them throws rather than yielding a partial result.
        if (loadedDefault.DavisA is null || loadedDefault.DavisB is null || loadedDefault.DavisC is null)
        {
            // Not a car-class default row — Loaded coefficients are mandatory for a cars template.
            throw new ArgumentException(
                "Class default is missing Davis coefficients; not a car-class default row.",
                nameof(loadedDefault));
        }

        // Weights come only from the asset and the fixed fallbacks; neither class-default row
        // influences them.
        var (emptyTons, loadedTons) = ResolveWeightsTons(asset);

        // Coefficients always come from the Loaded row. Brake force takes the Loaded value, then
        // the Empty value, then 0, so a result never carries a null brake force.
        return new DavisResult(
            DavisA: loadedDefault.DavisA.Value,
            DavisB: loadedDefault.DavisB.Value,
            DavisC: loadedDefault.DavisC.Value,
            BrakeShoeForcePerPsi: loadedDefault.BrakeShoeForcePerPsi
                                  ?? emptyDefault?.BrakeShoeForcePerPsi
                                  ?? 0,
            EmptyWeightTons: emptyTons,
            LoadedWeightTons: loadedTons,
            DerivedFromDetailedData: false);
    }

    /// <summary>
    /// Placeholder for raw-spec Davis derivation (AAR Sec-S). Throws
    /// <see cref="NotSupportedException"/> today — TRAIN-PHYSICS-DESIGN.md § 5.1 step 2
    /// references formulae that are not yet published. v1 uses <see cref="FromClassDefault"/>.
    /// </summary>
    /// <param name="asset">Rolling-stock row carrying raw spec fields.</param>
    /// <returns>Never returns; always throws.</returns>
    public static DavisResult FromDetailedData(RollingStock asset)
    {
        // Every call throws, whatever the asset holds; callers must gate on
        // CanDeriveFromDetailedData, which currently always returns false.
        throw new NotSupportedException(
            "Raw-spec Davis derivation is deferred: TRAIN-PHYSICS-DESIGN.md §5.1 step 2 references AAR Section-S refinement formulae that are not yet published. v1 uses FromClassDefault. See #375 follow-up.");
    }

    /// <summary>
    /// Capability signal for whether the asset has enough fields for raw-spec derivation.
    /// v1 always returns <c>false</c> — the AAR refinement formulae are not yet integrated.
    /// </summary>
    /// <param name="asset">Rolling-stock row (currently unused).</param>
    /// <returns><c>false</c> in v1.</returns>
    public static bool CanDeriveFromDetailedData(RollingStock asset)
    {
        // Discard keeps the parameter in the signature without a use.
        _ = asset;
        return false;
    }

    /// <summary>
    /// Resolves an asset's <c>(EmptyWeightTons, LoadedWeightTons)</c> pair, falling
    /// through to the lb→ton converted spec fields and finally the profile-kind
    /// fallbacks Empty 30 ton / Loaded 130 ton.
    /// </summary>
    private static (decimal EmptyWeightTons, decimal LoadedWeightTons) ResolveWeightsTons(RollingStock asset)
    {
        // Explicit tons win over pounds. Pounds are divided by 2000 and rounded to 3 places, e.g.
        // 63,450 lb gives 31.725 t and 1 lb gives 0.001 t (0.0005 rounds to even).
        var emptyTons = asset.LightWeightTons
                     ?? (asset.LightWeightLbs is { } lightLbs
                         ? Math.Round(lightLbs / PoundsPerTon, 3)
                         : (decimal?)null);

        // Same precedence for the loaded side, using gross rail load as the pound source, e.g.
        // 286,000 lb gives 143.000 t.
        var loadedTons = asset.LoadedWeightTons
                      ?? (asset.GrossRailLoadLbs is { } grossLbs
                          ? Math.Round(grossLbs / PoundsPerTon, 3)
                          : (decimal?)null);

        // If one of the two is still null, mirror it from the other so a partial-spec
        // asset still resolves.
        emptyTons ??= loadedTons;
        // The mirror runs before the fixed defaults, so an asset with only one known weight gets
        // that figure on both sides instead of 30 or 130; e.g. loaded 143 t alone gives empty 143
        // t.
        loadedTons ??= emptyTons;

        // Final fallback: kind-driven placeholders, so the physics solver never
        // receives a null weight.
        emptyTons ??= 30m;
        // Reached only when all four asset weight fields are null, so the pair is either both
        // fixed values (30, 130) or both from the asset.
        loadedTons ??= 130m;

        // Both values are non-null here after the fallbacks above.
        return (emptyTons.Value, loadedTons.Value);
    }

    /// <summary>
    /// Resolved Davis coefficients + braking + asset weights, returned by
    /// <see cref="FromClassDefault"/> and consumed by the precompute service.
    /// </summary>
    public readonly record struct DavisResult(
        decimal DavisA,
        decimal DavisB,
        decimal DavisC,
        int BrakeShoeForcePerPsi,
        decimal EmptyWeightTons,
        decimal LoadedWeightTons,
        bool DerivedFromDetailedData);
}
