using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Simulation;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Queries.Economy;
using NorraTia.Domain.Constants;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Entities.Simulation;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Engine 1: Demand Engine — generates where traffic exists from national
/// freight statistics and seasonal patterns.
///
/// Answers one question: &quot;How much of commodity X needs to move,
/// starting on simulation date D?&quot;
///
/// The output is scaled demand: national daily carloads × seasonal factor
/// × random variance. This is not a historical replay — it's a living
/// simulation that responds to the current game date.
///
/// Data sources (all seeded):
/// - SimCommodityTypes: commodity catalog
/// - SimCommoditySeasonalFactors: monthly demand multipliers per commodity per era
/// </summary>
public partial class EconomicEngineService : IEconomicEngineService, IDemandTranslationService, IShipmentRoutingService, IDemandEngine
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<EconomicEngineService> _logger;
    private readonly IEconomyRouteCalculator _routeCalculator;
    /// <summary>
    /// The cross-context read gateway.
    /// </summary>
    private readonly IQueryDispatcher _queryDispatcher;

    /// <summary>
    /// Safety ceiling on shipments materialized per origin→destination tuple per advance.
    /// </summary>
    private const int MaxShipmentsPerTuple = 200;

    /// <summary>
    /// Fixed consist length (cars) per shipment under the abstracted-freight plan.
    /// </summary>
    private const int CarsPerShipment = 5;

    /// <summary>
    /// Flat placeholder value of a car's commodity, so every shipment is value-bearing.
    /// </summary>
    private const long ValueMicroCentsPerCar = 5_000_000_000L; // $50.00 per car

    /// <summary>
    /// Greatest intra-country haul, in kilometers, treated as a same-region commute.
    /// </summary>
    private const double CommuterDistanceKm = 80.0;

    /// <summary>
    /// Resolves the agreement partner for a custody bridge at the endpoint node.
    /// Returns null when the org/layout are unset or no active agreement covers this layout
    /// at this endpoint. One active agreement per (org, layout) is the MVP rule.
    /// </summary>
    private async Task<BridgePartner?> ResolveBridgePartnerAsync(
        Guid orgId, Guid layoutId, Guid endpointNodeId, CancellationToken ct)
    {
        // An empty org or layout id cannot match any agreement, so the query is skipped.
        if (orgId == Guid.Empty || layoutId == Guid.Empty) return null;

        // Either side of an agreement may belong to this layout, so both the originating and
        // receiving pairs are matched; ordering by EstablishedAt makes the fallback choice
        // deterministic.
        var matches = await _context.Set<InterchangeAgreement>()
            .Where(a => a.IsActive
                     && ((a.OriginatingOrganizationId == orgId && a.OriginatingLayoutId == layoutId)
                      || (a.ReceivingOrganizationId == orgId && a.ReceivingLayoutId == layoutId)))
            .OrderBy(a => a.EstablishedAt)
            .ToListAsync(ct);

        if (matches.Count == 0) return null;

        // Prefers the agreement whose own-side node is this endpoint; when none matches, the
        // earliest-established active agreement is used, so a bridge still resolves at an
        // unmatched endpoint.
        var agreement = matches
            .FirstOrDefault(a => (a.OriginatingOrganizationId == orgId && a.OriginatingLayoutId == layoutId && a.OriginatingNodeId == endpointNodeId)
                              || (a.ReceivingOrganizationId == orgId && a.ReceivingLayoutId == layoutId && a.ReceivingNodeId == endpointNodeId))
            ?? matches[0];

        // The partner is always the opposite side of the agreement from this org/layout, whichever
        // side this layout originated on.
        return agreement.OriginatingOrganizationId == orgId && agreement.OriginatingLayoutId == layoutId
            ? new BridgePartner(agreement.Id, agreement.ReceivingOrganizationId, agreement.ReceivingLayoutId, agreement.ReceivingNodeId, agreement.ProtocolPreference, agreement.PerDiemPolicy)
            : new BridgePartner(agreement.Id, agreement.OriginatingOrganizationId, agreement.OriginatingLayoutId, agreement.OriginatingNodeId, agreement.ProtocolPreference, agreement.PerDiemPolicy);
    }

    public EconomicEngineService(
        IApplicationDbContext context,
        ILogger<EconomicEngineService> logger,
        IEconomyRouteCalculator routeCalculator,
        IQueryDispatcher queryDispatcher)
    {
        _context = context;
        _logger = logger;
        _routeCalculator = routeCalculator;
        _queryDispatcher = queryDispatcher;
    }

    /// <summary>
    /// Calculates the expected daily rail-car demand for a single commodity on
    /// a given simulation date. Multiplies the commodity's national annual
    /// carload baseline by the seasonal curve for the simulation's month.
    ///
    /// Missing seasonal rows default to 1.0 (no seasonality) rather than
    /// zeroing the commodity out silently — data gaps should be visible as
    /// flat demand, not as commodities that vanish mid-year.
    /// </summary>
    public async Task<DemandCalculationResult> CalculateCommodityDemandAsync(
        string commodityCode,
        DateTime gameDate,
        string eraCode,
        decimal economicEventMultiplier = 1.0m,
        CancellationToken cancellationToken = default)
    {
        var commodity = await _context.SimCommodityTypes
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.Code == commodityCode, cancellationToken);

        // An unknown code is a caller error and throws, unlike missing volume or seasonal rows,
        // which degrade quietly.
        if (commodity is null)
            throw new InvalidOperationException($"Unknown commodity code: {commodityCode}");

        // Flow-weighted annual carload volume for the sim-date year.
        var interpolatedVolume = await GetInterpolatedVolumeAsync(commodityCode, gameDate.Year, cancellationToken);
        // With no volume data the base is zero, so the commodity rolls to zero demand instead of
        // throwing. Example: 36,500 carloads a year gives 100 a day.
        var baseDailyCarloads = interpolatedVolume.HasValue
            ? interpolatedVolume.Value.volumeMmbtu / 365m
            : 0m;

        var seasonalMultiplier = await GetSeasonalMultiplierFromSeedDataAsync(
            commodityCode, eraCode, gameDate.Month, cancellationToken);

        // ±10% daily variance — real railcar demand fluctuates day to day
        // independently of trends.
        // Serialized draw: concurrent callers share this static Random,
        // which is not thread-safe.
        decimal varianceFactor;
        using (_randomLock.EnterScope())
        {
            // NextDouble is in [0, 1), so the factor lies in [0.9, 1.1); for example a draw of 0.5
            // gives 1.0.
            varianceFactor = 0.9m + (decimal)_random.NextDouble() * 0.2m;
        }

        var finalDemand = baseDailyCarloads * seasonalMultiplier * economicEventMultiplier * varianceFactor;
        // Clamped at zero so a negative event multiplier cannot yield negative demand; decimal
        // Math.Round uses banker's rounding, so 2.5 carloads round to 2.
        var roundedDemand = (int)Math.Max(0, Math.Round(finalDemand));

        return new DemandCalculationResult
        {
            CommodityCode = commodity.Code,
            CommodityName = commodity.Name,
            BaseDailyCarloads = Math.Round(baseDailyCarloads, 1),
            SeasonalMultiplier = seasonalMultiplier,
            EventMultiplier = economicEventMultiplier,
            VarianceFactor = Math.Round(varianceFactor, 3),
            FinalDailyCarloads = roundedDemand,
            DefaultCarType = commodity.DefaultCarType,
            WeightPerCarTons = commodity.WeightPerCarTons
        };
    }

    /// <summary>
    /// Calculates full daily traffic summary across all commodities.
    /// This is the scaled demand number a live simulation uses to decide how
    /// many freight consists to materialize on the current game date.
    /// </summary>
    public async Task<DailyTrafficSummary> CalculateDailyTrafficAsync(
        DateTime gameDate,
        string eraCode,
        decimal economicEventMultiplier = 1.0m,
        CancellationToken cancellationToken = default)
    {
        var commodities = await _context.SimCommodityTypes
            .AsNoTracking()
            .OrderBy(c => c.Code)
            .ToListAsync(cancellationToken);

        var demands = new List<DemandCalculationResult>();

        foreach (var commodity in commodities)
        {
            var demand = await CalculateCommodityDemandAsync(
                commodity.Code, gameDate, eraCode, economicEventMultiplier, cancellationToken);

            // Skip commodities that roll to zero today — cleaner than forwarding
            // empty rows through the UI on slow days.
            if (demand.FinalDailyCarloads > 0)
                demands.Add(demand);
        }

        var summary = new DailyTrafficSummary
        {
            GameDate = gameDate,
            EraCode = eraCode,
            ReferenceYear = gameDate.Year,
            CommodityDemands = demands
        };

        _logger.LogInformation(
            "Daily traffic for {GameDate:yyyy-MM-dd} ({Era}): {TotalCarloads} carloads, {TotalTonnage:N0} tons across {CommodityCount} commodities",
            gameDate, eraCode, summary.TotalCarloads, summary.TotalTonnage, demands.Count);

        return summary;
    }

    /// <summary>
    /// Resolves the seasonal demand multiplier for a commodity in a given era
    /// and month. Missing rows return 1.0 (no seasonality applied) — the
    /// alternative (zero) is worse than flat demand because the simulation
    /// would silently drop entire commodity lanes from the day's demand.
    /// </summary>
    public async Task<decimal> GetSeasonalMultiplierFromSeedDataAsync(
        string commodityCode,
        string eraCode,
        int month,
        CancellationToken cancellationToken = default)
    {
        var factor = await _context.SimCommoditySeasonalFactors
            .AsNoTracking()
            .Where(f => f.CommodityType.Code == commodityCode
                     && f.EraCode == eraCode
                     && f.Month == month)
            .Select(f => (decimal?)f.SeasonalFactor)
            .FirstOrDefaultAsync(cancellationToken);

        // The decimal? projection lets a missing row surface as null rather than 0, so it falls
        // back to 1.0.
        return factor ?? 1.0m;
    }

    /// <summary>
    /// Daily volume a single commodity places at a region: national annual
    /// volume, seasonal factor for the era and month, and the region's share
    /// of the national production.
    /// </summary>
    private async Task<decimal> DailyTonnageForAsync(
        string eraCode,
        SimCommodityRegionalFactor pf,
        DateTime simDate,
        CancellationToken ct)
    {
        var commodity = pf.CommodityType.Code;

        var volume = await GetSimCommodityVolumeAsync(commodity, simDate.Year, ct);
        // With no volume data the region places no tonnage.
        if (volume is null)
            return 0m;

        var nationalDailyTons = volume.Value.TonsOriginated / 365m;

        var seasonalMultiplier = await GetSeasonalMultiplierFromSeedDataAsync(commodity, eraCode, simDate.Month, ct);

        // ProductionPct is a percentage, so 25 means a quarter of national output. Example:
        // 365,000 tons a year is 1,000 a day; with a 1.2 season factor and 25% this gives 300.
        return nationalDailyTons * seasonalMultiplier * (pf.ProductionPct / 100m);
    }

    /// <summary>
    /// Writes one shipment: the ledger row, its creation event and, when legs are
    /// routed, one leg per non-transfer route segment with its assigned carrier.
    /// Returns the number of legs written and the ledger id.
    /// </summary>
    private async Task<(int LegCount, Guid LedgerId)> MaterializeOneShipmentAsync(
        DateTime simDate,
        string eraCode,
        string commodity,
        Guid originId,
        Guid destId,
        PlayerInvolvement involvement,
        Guid participatingOrganization,
        IReadOnlyCollection<Guid> participatingLayouts,
        DateTime? aiRetention,
        EconomyRoutingGraphDto subgraph,
        bool routeLegs,
        CancellationToken ct)
    {
        var originNodeId = await NearestNodeOfIndustryAsync(originId, ct);

        // 453,590 kg is 500 short tons; the value is one consist's worth of cars.
        var ledger = ShipmentLedger.Create(
            originId, destId, commodity, 453590m, CarsPerShipment * ValueMicroCentsPerCar,
            new[] { participatingOrganization }, participatingLayouts,
            originNodeId, null, simDate, null);
        ledger.SetPlayerInvolvement(involvement, aiRetention);
        _context.Set<ShipmentLedger>().Add(ledger);

        // The creation event is sequence 1 for this ledger.
        _context.Set<ShipmentEvent>().Add(ShipmentEvent.Create(
            ledger.Id, 1, ShipmentEventType.Created, participatingOrganization, simDate,
            null, null, originNodeId, null, null));

        // With routing off, the shipment exists only as a ledger row and its creation event.
        if (!routeLegs)
            return (0, ledger.Id);

        var destNodeId = await NearestNodeOfIndustryAsync(destId, ct);
        // Either endpoint without a nearest node means no route can be computed, but the ledger
        // and its creation event are still kept.
        if (!originNodeId.HasValue || !destNodeId.HasValue)
            return (0, ledger.Id);

        var route = _routeCalculator.CalculateRoute(originNodeId.Value, destNodeId.Value, subgraph);
        if (route == null || route.Count == 0)
            return (0, ledger.Id);

        var primaryMode = EconomyMode.Rail;
        var cumulativeHours = 0m;
        var legOrder = 1;
        var legs = 0;
        foreach (var seg in route)
        {
            // Transfer arcs only add time; they carry no leg of their own.
            if (seg.IsTransferArc)
            {
                // Transfer time still moves the departure time of every later leg forward.
                cumulativeHours += seg.TransitHours;
                continue;
            }

            var (carrierId, rate, chargeMicroCents) = await TryAssignCarrierAsync(
                seg, commodity, eraCode, ledger.OriginalWeightKg, ct);
            // Departure and arrival times are offsets from simDate built from the running total of
            // hours, so leg times stay in route order.
            var departAt = simDate.AddHours((double)cumulativeHours);
            cumulativeHours += seg.TransitHours;
            var arriveAt = simDate.AddHours((double)cumulativeHours);

            _context.Set<ShipmentLeg>().Add(ShipmentLeg.Create(
                ledger.Id, legOrder++, seg.FromNodeId, seg.ToNodeId, seg.Mode,
                carrierId, departAt, arriveAt, seg.DistanceKm, rate, chargeMicroCents));
            legs++;
            // The ledger's primary mode is the mode of the last non-transfer leg.
            primaryMode = seg.Mode;
        }

        // The ledger is marked in transit only when at least one leg was written; an unrouted
        // shipment stays as created.
        if (legs > 0)
        {
            ledger.SetPrimaryMode(primaryMode);
            ledger.MarkInTransit();
        }

        return (legs, ledger.Id);
    }

    /// <summary>
    /// Daily shipment ceiling of a layout from its traffic profile: the monthly
    /// car ceiling spread over 30 days and divided into fixed-length consists.
    /// </summary>
    private async Task<int> LayoutDailyShipmentCeilingAsync(Guid layoutId, CancellationToken ct)
    {
        // Query filters are bypassed so the profile is found even when the filters would hide it.
        var profile = await _context.Set<LayoutTrafficProfile>()
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(p => p.LayoutId == layoutId, ct);

        var monthlyCars = MonthlyCeilingCars(profile);
        // A zero ceiling returns early with no shipments.
        if (monthlyCars == 0)
            return 0;

        // Example: a monthly ceiling of 600 cars gives 600 / 30 = 20 cars a day, and 20 / 5 = 4
        // shipments. Small ceilings can round to zero, and Math.Round on decimal uses banker's
        // rounding, so 2.5 becomes 2.
        return (int)Math.Round(monthlyCars / 30m / CarsPerShipment);
    }

    /// <summary>
    /// Assigns a carrier to a route segment; a segment no carrier can take is
    /// left unassigned rather than failing the shipment.
    /// </summary>
    private async Task<(Guid? CarrierId, decimal? Rate, long? ChargeMicroCents)> TryAssignCarrierAsync(
        RouteSegment seg, string commodity, string eraCode, decimal weightKg, CancellationToken ct)
    {
        try
        {
            // Charges are settled against the clearing bank organization.
            return await AssignCarrierAsync(
                seg, commodity, eraCode, SettlementSystem.ClearingBankOrganizationId, weightKg, ct);
        }
        catch (Exception ex) when (ex is InvalidOperationException || ex is NullReferenceException)
        {
            // Only these two exception types are absorbed; any other failure still propagates and
            // fails the shipment.
            return (null, null, null);
        }
    }

    private DateTime ComputeAiRetentionDate(DateTime simDate)
    {
        var days = ResolveRailRetentionDays();
        return simDate.AddDays(days);
    }

    /// <summary>
    /// Rail retention days from the system-wide retention policy; 30 when the
    /// policy is missing, malformed or carries no positive rail value.
    /// </summary>
    private int ResolveRailRetentionDays()
    {
        // Only the system-wide policy, the one with no organization, is consulted.
        var json = _context.Set<SystemRetentionPolicy>()
            .Where(p => p.OrganizationId == null)
            .Select(p => p.DefaultRetentionByModeJson)
            .FirstOrDefault();

        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                var byMode = JsonSerializer.Deserialize<Dictionary<string, int>>(json);
                // Only a positive "Rail" entry overrides the default; zero, negative or absent
                // values fall through to 30 days. The key match is case-sensitive.
                if (byMode != null && byMode.TryGetValue("Rail", out var days) && days > 0)
                    return days;
            }
            catch (JsonException)
            {
                // Malformed policy JSON falls back to the default.
            }
        }

        return 30;
    }

    /// <summary>
    /// Resolves the origin and destination for an anchored capability: the anchor
    /// is the origin when it produces the commodity, otherwise the destination, and
    /// the other end is the first other industry with the opposite capability.
    /// </summary>
    private async Task<(Guid? OriginId, Guid? DestinationId, PlayerInvolvement Involvement)> ResolveEndpointsAsync(
        LayoutIndustryAnchor anchor, IndustryCapability cap, CancellationToken ct)
    {
        // A "Both" capability counts as producing, so such an anchor always becomes the origin.
        var produces = cap.Direction == "Origin" || cap.Direction == "Both";
        var oppositeDir = produces ? "Destination" : "Origin";

        // The anchor's own industry is excluded so it is never paired with itself; with no
        // ordering, which qualifying counterpart comes first is not fixed.
        var counterpartId = await _context.Set<IndustryCapability>()
            .Where(c => c.CommodityCode == cap.CommodityCode
                     && (c.Direction == oppositeDir || c.Direction == "Both")
                     && c.EconomyIndustryId != anchor.AnchoredEconomyIndustryId)
            .Select(c => c.EconomyIndustryId)
            .FirstOrDefaultAsync(ct);

        // FirstOrDefaultAsync over Guid yields Guid.Empty when no counterpart exists, and that
        // value is the signal for no pairing.
        if (counterpartId == Guid.Empty)
            return (null, null, PlayerInvolvement.None);

        return produces
            ? (anchor.AnchoredEconomyIndustryId, counterpartId, PlayerInvolvement.Shipper)
            : (counterpartId, anchor.AnchoredEconomyIndustryId, PlayerInvolvement.Receiver);
    }
}
