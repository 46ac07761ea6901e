using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.Simulation;

namespace NorraTia.Infrastructure.Services.Simulation;

/// <summary>
/// Economic Engine Service.
///
/// This service drives ALL cargo demand generation. Instead of hard-coding
/// how many freight cars will be loaded each day, the Economic Engine
/// calculates demand dynamically based on:
///
///   1. Current era's commodity volumes (EraVolumes): historical carloads
///      per year per commodity for each era.
///
///   2. Seasonal adjustments: a per-era, per-month factor for each commodity.
///
///   3. Traffic multiplier: the economic factor for the specific historical date.
///      Derived from the traffic volume index and the GDP growth rate.
///      A traffic multiplier of 1.4x means demand is 40% above the baseline.
///
///   4. Regional production/consumption distribution: determines
///      which regions produce and which consume each commodity, and at
///      what percentage of national volume.
///
///   5. Scaling to a daily carload count for the simulation pool.
///
/// KEY FORMULA:
///   Daily Carloads = (AnnualEraCarloads × SeasonalFactor × TrafficMultiplier) / 365
/// </summary>
public class EconomicEngine : IEconomicEngine
{
    /// <summary>
    /// A single instance is shared by every engine instance, and it is used only for waybill
    /// suffixes.
    /// </summary>
    private static readonly Random _rng = new();

    // ── Route distance constants (miles) ─────────────────────────────
    // Realistic North American rail distances for regional pairs
    private static readonly Dictionary<string, (decimal Miles, int Transcons, decimal AvgSpeed)> RegionDistances = new()
    {
        // (Origin-Destination) pairs and their realistic distances
        ["DEFAULT"] = (500, 2, 25),           // Default 500-mile haul
        ["SAME_REGION"] = (150, 1, 20),       // Short intra-region haul
        ["ADJACENT"] = (400, 2, 25),          // Neighboring regions
        ["CROSS_COUNTRY"] = (1200, 4, 30),    // Coast-to-coast
        ["PORT_ROUTE"] = (600, 3, 22),        // Port-to-inland route
    };

    private readonly IApplicationDbContext _context;
    private readonly ILogger<EconomicEngine> _logger;

    public EconomicEngine(
        IApplicationDbContext context,
        ILogger<EconomicEngine> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Generate daily demand for ALL active eras.
    /// Iterates through each era, finds its current episode, and generates
    /// commodity-level demand with regional distribution.
    /// </summary>
    public async Task<DailyDemandResult> GenerateDailyDemandForAllErasAsync(
        CancellationToken cancellationToken = default)
    {
        var activeEras = await _context.SimEras
            .Where(e => e.IsActive)
            .ToListAsync(cancellationToken);

        var totalResult = new DailyDemandResult();

        foreach (var era in activeEras)
        {
            var eraResult = await GenerateDailyDemandAsync(era.Id, cancellationToken);

            // The result is rebuilt for each era, so counts and the breakdown accumulate.
            // TrafficMultiplier keeps only the last era's value. With no active eras, a default
            // result with all zeros is returned.
            totalResult = new DailyDemandResult
            {
                CommoditiesWithDemand = totalResult.CommoditiesWithDemand + eraResult.CommoditiesWithDemand,
                LoadsGenerated = totalResult.LoadsGenerated + eraResult.LoadsGenerated,
                TotalCarloads = totalResult.TotalCarloads + eraResult.TotalCarloads,
                TotalTonnage = totalResult.TotalTonnage + eraResult.TotalTonnage,
                TrafficMultiplier = eraResult.TrafficMultiplier,
                CommodityBreakdown = totalResult.CommodityBreakdown.Concat(eraResult.CommodityBreakdown).ToList(),
                Errors = totalResult.Errors + eraResult.Errors,
            };
        }

        return totalResult;
    }

    /// <summary>
    /// Generate daily demand for a single era. Core economic engine logic.
    ///
    /// Steps:
    /// 1. Get the era's current episode (date, traffic index, regional data)
    /// 2. Get all commodity types
    /// 3. For each commodity:
    ///    a. Get era volume (closest year)
    ///    b. Apply seasonal factor for this era + month
    ///    c. Calculate daily carloads = annual / 365
    ///    d. Distribute to regions via production/consumption percentages
    ///    e. Create SimLoad records per region pair
    /// 4. Save all loads to database
    /// </summary>
    public async Task<DailyDemandResult> GenerateDailyDemandAsync(
        int eraId, CancellationToken cancellationToken = default)
    {
        var era = await _context.SimEras
            .FirstOrDefaultAsync(e => e.Id == eraId, cancellationToken);

        // An unknown era is reported as one error, and nothing is saved.
        if (era is null)
        {
            _logger.LogWarning("Economic engine: Era {EraId} not found", eraId);
            return new DailyDemandResult { Errors = 1 };
        }

        // Get the era's current episode — this defines the date and traffic conditions
        var episode = await _context.SimEpisodes
            .Where(ep => ep.EraId == eraId && ep.EpisodeNumber == era.CurrentEpisodeNumber)
            .FirstOrDefaultAsync(cancellationToken);

        // With no episode for the era's current number, no demand can be dated. This returns
        // before any load is added.
        if (episode is null)
        {
            _logger.LogWarning(
                "Economic engine: No episode found for era {EraCode} episode {Num}",
                era.Code, era.CurrentEpisodeNumber);
            return new DailyDemandResult { Errors = 1 };
        }

        var trafficMultiplier = GetTrafficMultiplier(episode);

        _logger.LogInformation(
            "Economic engine: Generating demand for era {EraCode} episode {Num} ({Title}, {Date:yyyy-MM-dd}) — traffic multiplier {Mult:F2}",
            era.Code, episode.EpisodeNumber, episode.Title, episode.HistoricalDate, trafficMultiplier);

        // Get all commodity types, with all related data in one query
        var commodities = await _context.SimCommodityTypes
            .Include(c => c.EraVolumes)
            .Include(c => c.SeasonalFactors)
            .Include(c => c.RegionalFactors)
                .ThenInclude(rf => rf.Region)
            .ToListAsync(cancellationToken);

        var demands = new List<CommodityDemand>();
        var totalLoadsCreated = 0;
        var totalCarloads = 0;
        var totalTonnage = 0m;
        var errors = 0;

        foreach (var commodity in commodities)
        {
            try
            {
                // Get era volume — the actual historical volume for this commodity and era
                var eraVolume = GetClosestEraVolume(commodity, episode.HistoricalDate.Year);

                // Get seasonal factor — how much this commodity moves this MONTH
                var seasonalFactor = GetSeasonalFactor(commodity, era.Code, episode.HistoricalDate.Month);

                // Calculate the demand for this commodity
                var demand = CalculateCommodityDemand(commodity, episode, eraVolume, seasonalFactor);

                // Commodities that round down to zero daily carloads are left out of the breakdown
                // and the totals.
                if (demand.DailyCarloads <= 0)
                    continue;

                // Create loads for this commodity, distributed by region
                var loadsCreated = await CreateLoadsForCommodityAsync(
                    era, episode, commodity, demand, cancellationToken);

                // This copies the demand with the number of load records created. That count can
                // differ from DailyCarloads because of batching.
                demands.Add(demand with { LoadsCreated = loadsCreated });
                totalLoadsCreated += loadsCreated;
                totalCarloads += demand.DailyCarloads;
                totalTonnage += demand.DailyTonnage;

                _logger.LogDebug(
                    "  {Code}: {Carloads} carloads, {Tons:F0}T, {Loads} loads created (base={Base}, seasonal={Seasonal:F2}, traffic={Traffic:F2})",
                    commodity.Code, demand.DailyCarloads, demand.DailyTonnage, loadsCreated,
                    demand.BaseAnnualCarloads, demand.SeasonalFactor, demand.TrafficMultiplier);
            }
            catch (Exception ex)
            {
                // A failure in one commodity is counted and logged, and the remaining commodities
                // still run.
                errors++;
                _logger.LogError(ex, "Error generating demand for commodity {Code}", commodity.Code);
            }
        }

        // There is a single save for all commodities. Loads added to the context before a
        // commodity threw stay tracked and are saved with the rest.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Economic engine: Era {EraCode} demand generation complete — {Commodities} commodities, {Loads} loads, {Carloads} carloads, {Tons:F0}T",
            era.Code, demands.Count, totalLoadsCreated, totalCarloads, totalTonnage);

        return new DailyDemandResult
        {
            CommoditiesWithDemand = demands.Count,
            LoadsGenerated = totalLoadsCreated,
            TotalCarloads = totalCarloads,
            TotalTonnage = totalTonnage,
            TrafficMultiplier = trafficMultiplier,
            CommodityBreakdown = demands,
            Errors = errors,
        };
    }

    /// <summary>
    /// Calculate the daily demand for a specific commodity in an episode.
    ///
    /// KEY FORMULA:
    ///   Daily Carloads = (EraVolume × SeasonalFactor × TrafficMultiplier) / 365
    ///
    /// The traffic multiplier combines the economic time-variant factors from
    /// the episode:
    ///   - Traffic volume index
    ///   - GDP growth trend
    ///
    /// When traffic is high, the multiplier increases, producing more loads
    /// and more pressure on the pool. When traffic declines, loads decrease.
    /// </summary>
    public CommodityDemand CalculateCommodityDemand(
        SimCommodityType commodity,
        SimEpisode episode,
        SimCommodityEraVolume? eraVolume,
        decimal seasonalFactor)
    {
        // Start with the historical volume for this commodity and era
        var baseVolume = eraVolume?.Carloads ?? 0;
        // A missing or non-positive volume yields zero DailyCarloads. The caller then skips the
        // commodity without creating loads.
        if (baseVolume <= 0)
            return new CommodityDemand
            {
                CommodityCode = commodity.Code,
                CommodityName = commodity.Name,
                BaseAnnualCarloads = 0,
            };

        var trafficMultiplier = GetTrafficMultiplier(episode);

        // Apply seasonal and economic adjustments
        var annualCarloads = baseVolume * seasonalFactor * trafficMultiplier;

        // Convert annual volume to daily production rate
        var dailyCarloads = Math.Max(0, (int)Math.Round(annualCarloads / 365m));

        // Calculate tonnage from carloads and weight per car
        var weightPerCar = commodity.WeightPerCarTons > 0 ? commodity.WeightPerCarTons : 50m;
        var dailyTonnage = dailyCarloads * weightPerCar;

        return new CommodityDemand
        {
            CommodityCode = commodity.Code,
            CommodityName = commodity.Name,
            BaseAnnualCarloads = baseVolume,
            SeasonalFactor = seasonalFactor,
            TrafficMultiplier = trafficMultiplier,
            DailyCarloads = dailyCarloads,
            DailyTonnage = dailyTonnage,
            WeightPerCarTons = weightPerCar,
        };
    }

    /// <summary>
    /// Compute the traffic multiplier for an episode.
    ///
    /// This is the economic heartbeat of the simulation. A higher
    /// traffic_volume_index increases all freight demand, a lower one
    /// decreases demand across all commodities.
    ///
    /// Also factors in the GDP growth rate.
    ///
    /// Formula:
    ///   multiplier = (TrafficIndex / 100) + GDP_adj
    ///   where:
    ///     GDP_adj   = based on growth rate direction (-0.15 to +0.10)
    ///   Minimum 0.1
    /// </summary>
    public decimal GetTrafficMultiplier(SimEpisode episode)
    {
        var baseMult = episode.TrafficVolumeIndex / 100.0m;

        // GDP growth adjustment: growing economy = more freight demand
        var gdpAdjust = episode.GdpGrowthRate switch
        {
            > 0.05m => 0.10m,    // Very high growth
            > 0.02m => 0.05m,    // Healthy growth
            > 0m => 0.02m,       // Modest growth
            < -0.05m => -0.15m,  // Deep recession
            < -0.02m => -0.08m,  // Recession
            < 0m => -0.03m,      // Slight decline
            _ => 0m,             // Flat
        };

        // The combined multiplier, with a 10% minimum (severe depression)
        return Math.Max(0.10m, baseMult + gdpAdjust);
    }

    // ── Private helpers ────────────────────────────────────────────────

    /// <summary>
    /// Find the era volume entry closest to the target year.
    /// If no exact match, pick the closest year by absolute distance.
    /// This handles cases where era volume data is recorded every few years.
    /// </summary>
    private SimCommodityEraVolume? GetClosestEraVolume(SimCommodityType commodity, int targetYear)
    {
        if (commodity.EraVolumes.Count == 0)
            return null;

        // On a tie in distance, the entry that comes first in the loaded collection wins. For
        // example, with a target of 1938, years 1935 and 1941 are both 3 away. With no entries,
        // the caller sees null and the volume is treated as zero.
        return commodity.EraVolumes
            .OrderBy(v => Math.Abs(v.Year - targetYear))
            .FirstOrDefault();
    }

    /// <summary>
    /// Get the seasonal multiplier for a commodity in a particular era and month.
    /// Returns 1.0 if no specific seasonal data exists (everything is "normal").
    /// </summary>
    private decimal GetSeasonalFactor(SimCommodityType commodity, string eraCode, int month)
    {
        // If several rows share the same era and month, the first one found is used.
        var factor = commodity.SeasonalFactors
            .FirstOrDefault(sf => sf.EraCode == eraCode && sf.Month == month);

        return factor?.SeasonalFactor ?? 1.0m;
    }

    /// <summary>
    /// Create SimLoad records for a commodity based on regional distribution.
    ///
    /// For each (producing_region × consuming_region) pair where production_pct > 0
    /// and consumption_pct > 0:
    ///   - Volume = Total_Daily_Carloads × production_pct × consumption_pct
    ///   - Distance = estimated from the region types of origin and destination
    ///   - Transcons = number of transcontinental segments
    ///
    /// If a commodity has no producing or no consuming regions for the era,
    /// loads are distributed to a generic route with default distance.
    /// </summary>
    private async Task<int> CreateLoadsForCommodityAsync(
        SimEra era,
        SimEpisode episode,
        SimCommodityType commodity,
        CommodityDemand demand,
        CancellationToken cancellationToken)
    {
        // Get all production regional factors for this commodity + era
        var producers = commodity.RegionalFactors
            .Where(rf => rf.EraCode == era.Code && rf.ProductionPct > 0)
            .OrderByDescending(rf => rf.ProductionPct)
            .ToList();

        // Get all consumption regional factors for this commodity + era
        var consumers = commodity.RegionalFactors
            .Where(rf => rf.EraCode == era.Code && rf.ConsumptionPct > 0)
            .OrderByDescending(rf => rf.ConsumptionPct)
            .ToList();

        // If we have no regional data, create default loads
        if (producers.Count == 0 || consumers.Count == 0)
        {
            // The default path creates load records only and adds no creation events.
            return CreateDefaultLoads(era, episode, commodity, demand);
        }

        var loadsCreated = 0;
        var remainingDaily = demand.DailyCarloads;

        // For each producing region, distribute carloads across consuming regions:
        //   Volume(from_i to_j) = TotalDaily × production_pct(i) × consumption_pct(j)
        foreach (var producer in producers)
        {
            // Stop once the whole daily total has been allocated to earlier, larger producers.
            if (remainingDaily <= 0)
                break;

            // How many loads this producer contributes
            var producerLoads = Math.Max(1, (int)Math.Round(
                demand.DailyCarloads * producer.ProductionPct / 100m));

            // Clamp to remaining
            producerLoads = Math.Min(producerLoads, remainingDaily);

            foreach (var consumer in consumers)
            {
                if (producerLoads <= 0 || remainingDaily <= 0)
                    break;

                // Don't create self-shipping loads (same region)
                // unless it's pure intra-regional traffic.
                if (producer.RegionId == consumer.RegionId && consumers.Count > 1)
                    continue; // Skip self-shipping, let other consumers handle it

                // How many loads go to this consumer
                var consumerLoads = Math.Max(1, (int)Math.Round(
                    producerLoads * consumer.ConsumptionPct / 100m));

                // This is capped by the day's remaining total, not by producerLoads. Because of
                // that, producerLoads can drop below zero after the subtraction, which ends this
                // producer's consumer loop.
                consumerLoads = Math.Min(consumerLoads, remainingDaily);

                if (consumerLoads <= 0)
                    continue;

                // Get route distance — estimated from the regions
                var originRegion = producer.Region?.Name ?? "Unknown";
                var destRegion = consumer.Region?.Name ?? "Unknown";
                var (distanceMiles, transcons, avgSpeed) = DetermineRouteInfo(
                    producer.Region, consumer.Region);

                // Determine priority: perishables express, bulk standard
                var priority = DeterminePriority(commodity);

                // For bulk commodities, create fewer, larger loads (unit train style)
                var carsPerLoad = commodity.IsBulk
                    ? Math.Min(consumerLoads, 100)  // Up to 100 per unit train
                    : Math.Min(consumerLoads, 5);   // Individual cars

                var numLoadsToCreate = (int)Math.Ceiling(
                    consumerLoads / (decimal)carsPerLoad);

                for (var i = 0; i < numLoadsToCreate && remainingDaily > 0; i++)
                {
                    // The last batch takes whatever is left. It is also bounded by remainingDaily,
                    // so the day's total is never exceeded.
                    var carsThisLoad = Math.Min(carsPerLoad, remainingDaily);
                    var tonnageThisLoad = carsThisLoad * demand.WeightPerCarTons;

                    // The suffix is random, and no uniqueness check is made here.
                    var waybillNumber = GenerateWaybillNumber(episode.HistoricalDate, era.Code);

                    // Create the load record
                    var load = SimLoad.Create(
                        eraId: era.Id,
                        waybillNumber: waybillNumber,
                        commodity: commodity.Name,
                        weightTons: tonnageThisLoad,
                        carCount: carsThisLoad,
                        originName: $"{commodity.Name} Producer, {originRegion}",
                        originRegion: originRegion,
                        destinationName: $"{commodity.Name} Consumer, {destRegion}",
                        destinationRegion: destRegion,
                        totalDistanceMiles: distanceMiles,
                        totalHops: transcons,
                        createdOnEpisode: episode.EpisodeNumber,
                        priority: priority,
                        isNpcOriginated: true);

                    load.SetCommodityCode(commodity.Code);
                    // An empty route list is passed; only the average speed comes from the route
                    // table.
                    load.SetRouteDetails("[]", avgSpeed);

                    if (commodity.IsHazmat)
                        load.SetSpecialHandling(true, $"HAZMAT: {commodity.Name}");

                    _context.SimLoads.Add(load);

                    // Log a load created event with the episode traffic data
                    var evt = SimLoadEvent.Create(
                        loadId: load.Id,
                        episodeNumber: episode.EpisodeNumber,
                        shiftNumber: 1,
                        gameTime: TimeSpan.Zero,
                        eventType: SimLoadEventType.Created,
                        locationName: load.OriginName,
                        positionMiles: 0,
                        description: $"Economic engine generated {carsThisLoad} cars of {commodity.Name} " +
                                     $"({tonnageThisLoad:F0}T) from {originRegion} to {destRegion}. " +
                                     $"Traffic index: {episode.TrafficVolumeIndex:F0}.",
                        performedBy: "EconomicEngine",
                        isPlayerAction: false,
                        null,
                        originRegion);

                    _context.SimLoadEvents.Add(evt);

                    loadsCreated++;
                    // Cars are deducted per load so that the outer loops see the true remainder.
                    remainingDaily -= carsThisLoad;
                }

                // Deduct the consumer's full share from the producer's allotment before moving to
                // the next consumer.
                producerLoads -= consumerLoads;
            }
        }

        return loadsCreated;
    }

    /// <summary>
    /// Create default loads when no regional factor data exists for a commodity.
    /// Uses a generic 500-mile haul distance and splits the daily carloads
    /// into loads.
    /// </summary>
    private int CreateDefaultLoads(
        SimEra era,
        SimEpisode episode,
        SimCommodityType commodity,
        CommodityDemand demand)
    {
        if (demand.DailyCarloads <= 0)
            return 0;

        // Create loads — up to 5 cars per load for individual, up to 100 for bulk
        var carsPerLoad = commodity.IsBulk
            ? Math.Min(demand.DailyCarloads, 100)
            : Math.Min(demand.DailyCarloads, 5);

        // DailyCarloads is positive here, so at least one load is always planned. The ceiling
        // means the loop below uses up the remaining cars exactly.
        var numLoads = Math.Max(1, (int)Math.Ceiling(
            demand.DailyCarloads / (decimal)carsPerLoad));

        var remaining = demand.DailyCarloads;

        for (var i = 0; i < numLoads && remaining > 0; i++)
        {
            var cars = Math.Min(carsPerLoad, remaining);
            var tonnage = cars * demand.WeightPerCarTons;
            var waybillNumber = GenerateWaybillNumber(episode.HistoricalDate, era.Code);

            var routeInfo = RegionDistances["DEFAULT"];

            var load = SimLoad.Create(
                eraId: era.Id,
                waybillNumber: waybillNumber,
                commodity: commodity.Name,
                weightTons: tonnage,
                carCount: cars,
                originName: $"{commodity.Name} Origin",
                originRegion: "General",
                destinationName: $"{commodity.Name} Destination",
                destinationRegion: "General",
                totalDistanceMiles: routeInfo.Miles,
                totalHops: routeInfo.Transcons,
                createdOnEpisode: episode.EpisodeNumber,
                priority: DeterminePriority(commodity),
                isNpcOriginated: true);

            load.SetCommodityCode(commodity.Code);
            load.SetRouteDetails("[]", routeInfo.AvgSpeed);

            if (commodity.IsHazmat)
                load.SetSpecialHandling(true, $"HAZMAT: {commodity.Name}");

            _context.SimLoads.Add(load);

            remaining -= cars;
        }

        // This equals the number of loads added, because the ceiling split leaves nothing
        // unassigned.
        return numLoads;
    }

    /// <summary>
    /// Determine route information based on origin and destination regions.
    /// Uses region identity, region type (PORT) and country code to determine
    /// realistic route characteristics.
    /// </summary>
    private static (decimal Miles, int Transcons, decimal AvgSpeed) DetermineRouteInfo(
        SimTrafficRegion? origin, SimTrafficRegion? destination)
    {
        // Checks run in order of precedence. A missing region comes first, then the same region,
        // then a port on either end (which wins over a country difference), then a different
        // country, and finally the same-country default.
        if (origin is null || destination is null)
            return RegionDistances["DEFAULT"];

        // Same region — short haul
        if (origin.Id == destination.Id)
            return RegionDistances["SAME_REGION"];

        // Port-to-anything
        if (origin.RegionType == "PORT" || destination.RegionType == "PORT")
            return RegionDistances["PORT_ROUTE"];

        // Cross-country: different country codes
        if (origin.CountryCode != destination.CountryCode)
            return RegionDistances["CROSS_COUNTRY"];

        // Same country, different regions
        return RegionDistances["ADJACENT"];
    }

    /// <summary>
    /// Determine load priority based on commodity characteristics.
    /// Perishables and hazmat get express handling.
    /// Bulk commodities ship at standard priority, all others expedited.
    /// </summary>
    private static SimLoadPriority DeterminePriority(SimCommodityType commodity)
    {
        // Perishable is checked first and hazmat second. As a result, a bulk commodity that is
        // also hazmat or perishable ships Express, not Standard.
        if (commodity.IsPerishable)
            return SimLoadPriority.Express;

        if (commodity.IsHazmat)
            return SimLoadPriority.Express;

        if (commodity.IsBulk)
            return SimLoadPriority.Standard;

        return SimLoadPriority.Expedited;
    }

    /// <summary>
    /// Generate a waybill number for a simulated load.
    ///
    /// Format: WB-{first two characters of era code}-{yyyyMMdd}-{random 5 digits},
    /// e.g. WB-PC-19380415-12345.
    /// </summary>
    private static string GenerateWaybillNumber(DateTime historicalDate, string eraCode)
    {
        // Extract era prefix (first two characters of era code)
        var prefix = eraCode.Length >= 2 ? eraCode[..2] : eraCode;
        // Random.Next excludes its upper bound, so the suffix ranges from 10000 to 99998.
        return $"WB-{prefix}-{historicalDate:yyyyMMdd}-{_rng.Next(10000, 99999)}";
    }
}
