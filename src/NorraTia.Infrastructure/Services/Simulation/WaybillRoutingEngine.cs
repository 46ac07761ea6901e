/*
 * Builds simulated rail routes between traffic regions. The code-based overload looks up both
 * regions and the commodity, and falls back to a fixed 500-mile default when any of them is
 * missing; otherwise it hands the entities to the entity overload. That overload classifies the
 * region pair and takes a mean distance and hop count from fixed tables. Speed is the era base
 * speed times the priority multiplier times the congestion penalty, with a floor of 5 mph. Transit
 * days come from distance and speed. One static Random, shared by every instance, jitters
 * distance, segment lengths and yard picks, so repeated calls with the same inputs give different
 * routes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.Simulation;
using System.Text.Json;

namespace NorraTia.Infrastructure.Services.Simulation;

public class WaybillRoutingEngine : IWaybillRoutingEngine
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<WaybillRoutingEngine> _logger;

    /// <summary>
    /// Base speeds in mph, keyed by upper-case era code. GetBaseSpeed upper-cases its input and
    /// returns 25 for an unknown era, which is the same as TRANSITION.
    /// </summary>
    private static readonly Dictionary<string, decimal> EraBaseSpeeds = new()
    {
        ["STEAM"] = 18m, ["TRANSITION"] = 25m, ["MODERN"] = 35m, ["CURRENT"] = 40m
    };

    /// <summary>
    /// Multiplies the base speed, and a priority missing here gets 1.0. For example, MODERN Hazmat
    /// at Low congestion gives 35 × 1.50 × 1.00 = 52.5 mph.
    /// </summary>
    private static readonly Dictionary<SimLoadPriority, decimal> PrioritySpeedMultipliers = new()
    {
        [SimLoadPriority.Hazmat] = 1.50m, [SimLoadPriority.HighPriority] = 1.25m,
        [SimLoadPriority.Perishable] = 1.00m, [SimLoadPriority.Time] = 0.60m, [SimLoadPriority.Other] = 0.85m
    };

    /// <summary>
    /// Matched case-insensitively, and an unknown level falls back to 1.0.
    /// GetCorridorCongestionAsync yields only Low, Medium or High.
    /// </summary>
    private static readonly Dictionary<string, decimal> CongestionPenalties = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Low"] = 1.00m, ["Medium"] = 0.85m, ["High"] = 0.70m, ["Critical"] = 0.55m
    };

    /// <summary>
    /// Mean miles and default hop count for each classification. Every enum value has an entry, so
    /// the indexer in CalculateRouteAsync always finds one.
    /// </summary>
    private static readonly Dictionary<RouteClassification, (decimal MeanDistance, int AvgHops)> RouteDistances = new()
    {
        [RouteClassification.IntraRegion] = (150, 1),
        [RouteClassification.Adjacent] = (400, 2),
        [RouteClassification.CrossCountry] = (1200, 4),
        [RouteClassification.International] = (800, 3),
        [RouteClassification.PortRoute] = (600, 3)
    };

    /// <summary>
    /// Region codes are matched case-insensitively. A code not listed here draws from GenericYards
    /// instead.
    /// </summary>
    private static readonly Dictionary<string, string[]> RegionYards = new(StringComparer.OrdinalIgnoreCase)
    {
        ["US_NORTHEAST"] = ["Selkirk Yard", "Conway Yard", "Enola Yard", "Potomac Yard"],
        ["US_SOUTHEAST"] = ["Hamlet Yard", "Erwin Yard", "Waycross Yard", "Sheffield Yard"],
        ["US_MIDWEST"] = ["Clearing Yard", "Belt Railway Yard", "Bensenville Yard", "Willard Yard"],
        ["US_SOUTHWEST"] = ["West Colton Yard", "Taylor Yard", "Argentine Yard", "Barstow Yard"],
        ["US_NORTHWEST"] = ["Interbay Yard", "Argo Yard", "Brooklyn Yard", "Delta Yard"],
        ["US_PLAINS"] = ["North Platte Yard", "Alliance Yard", "Council Bluffs Yard", "Bailey Yard"],
        ["US_MOUNTAIN"] = ["Green River Yard", "Pocatello Yard", "Helper Yard", "Cheyenne Yard"],
        ["US_PACIFIC"] = ["Roseville Yard", "Oakland Yard", "Long Beach Yard", "Commerce Yard"],
    };

    private static readonly string[] GenericYards =
        ["Division Yard", "Classification Yard", "Interchange Point", "Junction"];

    private static readonly Random _rng = new();

    public WaybillRoutingEngine(IApplicationDbContext context, ILogger<WaybillRoutingEngine> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<SimRoute> CalculateRouteAsync(
        string originRegionCode, string destinationRegionCode,
        string commodityCode, SimLoadPriority priority,
        string eraCode, CancellationToken cancellationToken = default)
    {
        // These are three separate queries. A miss on any of them returns the default route rather
        // than throwing.
        var originRegion = await _context.SimTrafficRegions.FirstOrDefaultAsync(r => r.Code == originRegionCode, cancellationToken);
        var destRegion = await _context.SimTrafficRegions.FirstOrDefaultAsync(r => r.Code == destinationRegionCode, cancellationToken);
        var commodity = await _context.SimCommodityTypes.FirstOrDefaultAsync(c => c.Code == commodityCode, cancellationToken);

        if (originRegion is null || destRegion is null || commodity is null)
        {
            _logger.LogWarning("Route calculation failed: origin={Origin}, dest={Dest}, commodity={Commodity}",
                originRegionCode, destinationRegionCode, commodityCode);
            return CreateDefaultRoute(priority, eraCode);
        }

        return await CalculateRouteAsync(originRegion, destRegion, commodity, priority, eraCode, cancellationToken);
    }

    public async Task<SimRoute> CalculateRouteAsync(
        SimTrafficRegion originRegion, SimTrafficRegion destinationRegion,
        SimCommodityType commodity, SimLoadPriority priority,
        string eraCode, CancellationToken cancellationToken = default)
    {
        var classification = ClassifyRoute(originRegion, destinationRegion);
        var (meanDistance, avgHops) = RouteDistances[classification];

        // A bulk commodity at Other priority loses one hop, but never drops below 1: CrossCountry
        // goes from 4 to 3, while IntraRegion stays at 1.
        if (commodity.IsBulk && priority == SimLoadPriority.Other)
            avgHops = Math.Max(1, avgHops - 1);

        // Congestion depends only on the origin country; the destination plays no part.
        var congestion = await GetCorridorCongestionAsync(originRegion.CountryCode, cancellationToken);

        var baseSpeed = GetBaseSpeed(eraCode);
        var priorityMul = PrioritySpeedMultipliers.GetValueOrDefault(priority, 1.0m);
        var congestionPen = CongestionPenalties.GetValueOrDefault(congestion, 1.0m);
        // The 5 mph floor keeps the transit-day division positive. For example, STEAM Time under
        // High gives 18 × 0.60 × 0.70 = 7.56 mph, which is above the floor.
        var corridorSpeed = Math.Max(5, baseSpeed * priorityMul * congestionPen);

        // Next(-10, 11) yields -10 to 10, so distance varies by up to ±10% in whole-percent steps.
        // A CrossCountry mean of 1200 lands between 1080 and 1320 miles.
        var distanceMultiplier = 1.0m + _rng.Next(-10, 11) / 100m;
        var totalDistance = Math.Max(50, meanDistance * distanceMultiplier);

        var hops = GenerateHops(originRegion, destinationRegion, classification, avgHops, totalDistance, corridorSpeed);
        // Transit days come from totalDistance, so the randomized segment lengths in hops do not
        // affect them.
        var transitDays = GetEstimatedTransitDays(totalDistance, corridorSpeed);
        var hopsJson = SerializeHops(hops);

        _logger.LogDebug("Route: {Origin} -> {Dest} ({Classification}): {Distance:F0} mi, {Hops} hops, {Speed:F1} mph, ~{Days} days",
            originRegion.Name, destinationRegion.Name, classification, totalDistance, hops.Count, corridorSpeed, transitDays);

        return new SimRoute
        {
            TotalDistanceMiles = totalDistance,
            AverageSpeedMph = corridorSpeed,
            EstimatedTransitDays = transitDays,
            Hops = hops,
            RouteHopsJson = hopsJson,
            IsInternational = classification == RouteClassification.International,
            UsesCongestionCorridor = congestion is "High" or "Critical"
        };
    }

    /// <summary>
    /// Uses the same formula as CalculateRouteAsync but takes the congestion level from the caller;
    /// CreateDefaultRoute passes Low.
    /// </summary>
    public decimal GetCorridorSpeed(string eraCode, SimLoadPriority priority, string congestionLevel)
    {
        var baseSpeed = GetBaseSpeed(eraCode);
        var priorityMul = PrioritySpeedMultipliers.GetValueOrDefault(priority, 1.0m);
        var congestionPen = CongestionPenalties.GetValueOrDefault(congestionLevel, 1.0m);
        return Math.Max(5, baseSpeed * priorityMul * congestionPen);
    }

    public int GetEstimatedTransitDays(decimal distanceMiles, decimal averageSpeedMph)
    {
        // A non-positive speed returns int.MaxValue instead of dividing.
        if (averageSpeedMph <= 0) return int.MaxValue;
        var milesPerDay = averageSpeedMph * 24;
        if (milesPerDay <= 0) return int.MaxValue;
        // Rounds up with a minimum of 1. For example, 1200 miles at 35 mph is 840 miles per day,
        // and 1.43 rounds up to 2 days; 0 miles still gives 1 day.
        return Math.Max(1, (int)Math.Ceiling(distanceMiles / milesPerDay));
    }

    // ── Private Methods ─────────────────────────────────────────────────────

    private static decimal GetBaseSpeed(string eraCode) =>
        EraBaseSpeeds.GetValueOrDefault(eraCode.ToUpperInvariant(), 25m);

    private static RouteClassification ClassifyRoute(SimTrafficRegion origin, SimTrafficRegion destination)
    {
        // The order of checks decides ties. A port region between two countries counts as
        // PortRoute, not International. Adjacent needs a shared non-null parent, because two null
        // parents would otherwise compare equal.
        if (origin.Id == destination.Id) return RouteClassification.IntraRegion;
        if (origin.RegionType == "PORT" || destination.RegionType == "PORT") return RouteClassification.PortRoute;
        if (origin.CountryCode != destination.CountryCode) return RouteClassification.International;
        if (origin.ParentRegionId == destination.ParentRegionId && origin.ParentRegionId is not null)
            return RouteClassification.Adjacent;
        return RouteClassification.CrossCountry;
    }

    private async Task<string> GetCorridorCongestionAsync(string countryCode, CancellationToken cancellationToken)
    {
        // Only the ConflictLevel strings for that country are loaded.
        var corridors = await _context.SimMixedTrafficCorridors.Where(c => c.CountryCode == countryCode).Select(c => c.ConflictLevel).ToListAsync(cancellationToken);
        if (corridors.Count == 0) return "Low";
        var highCount = corridors.Count(c => c.Equals("High", StringComparison.OrdinalIgnoreCase) || c.Equals("Critical", StringComparison.OrdinalIgnoreCase));
        // This needs a strict majority under integer division. With 4 corridors, 3 rated high
        // gives High and 2 gives Medium; with 3 corridors, 2 rated high gives High.
        if (highCount > corridors.Count / 2) return "High";
        if (highCount > 0) return "Medium";
        return "Low";
    }

    private static List<SimRouteHop> GenerateHops(
        SimTrafficRegion origin, SimTrafficRegion destination,
        RouteClassification classification, int hopCount,
        decimal totalDistance, decimal averageSpeed)
    {
        var hops = new List<SimRouteHop>();

        hops.Add(new SimRouteHop { Name = origin.Name, Region = origin.Code, CumulativeDistanceMiles = 0,
            SegmentDistanceMiles = 0, SegmentSpeedMph = averageSpeed, HopType = SimRouteHopType.Origin });

        // With a hopCount of 1 the list holds only the origin and the destination; otherwise it
        // gets hopCount - 1 intermediate hops.
        if (hopCount > 1)
        {
            // Each intermediate segment is the average ±15%, and the destination segment takes
            // whatever is left. For example, a total of 1200 over 4 hops gives an average of 300,
            // three segments of 255 to 345 each, and a last segment of 1200 minus their sum.
            var avgSegment = totalDistance / hopCount;
            decimal cumulative = 0;

            for (int i = 1; i < hopCount; i++)
            {
                var variance = 1.0m + _rng.Next(-15, 16) / 100m;
                var segDist = avgSegment * variance;
                cumulative += segDist;

                var yardName = GetYardName(origin.Code, destination.Code, i);
                var hopType = DetermineHopType(classification, i, hopCount);

                hops.Add(new SimRouteHop
                {
                    Name = yardName,
                    Region = i <= hopCount / 2 ? origin.Code : destination.Code,
                    CumulativeDistanceMiles = Math.Round(cumulative, 1),
                    SegmentDistanceMiles = Math.Round(segDist, 1),
                    SegmentSpeedMph = averageSpeed,
                    HopType = hopType
                });
            }
        }

        // hops[^1] is the last intermediate hop, or the origin at 0 when there are none.
        // Cumulative distance is left unrounded so that it equals totalDistance exactly.
        hops.Add(new SimRouteHop { Name = destination.Name, Region = destination.Code,
            CumulativeDistanceMiles = totalDistance,
            SegmentDistanceMiles = Math.Round(totalDistance - (hops.Count > 1 ? hops[^1].CumulativeDistanceMiles : 0), 1),
            SegmentSpeedMph = averageSpeed, HopType = SimRouteHopType.Destination });

        return hops;
    }

    private static SimRouteHopType DetermineHopType(RouteClassification classification, int hopIndex, int totalHops)
    {
        // A border gateway or port applies only to the first intermediate hop. After that, the
        // midpoint index and odd indexes are classification yards, and even indexes are
        // interchanges. For example, International with 3 hops gives BorderGateway at 1 and
        // Interchange at 2.
        if (classification == RouteClassification.International && hopIndex == 1) return SimRouteHopType.BorderGateway;
        if (classification == RouteClassification.PortRoute && hopIndex == 1) return SimRouteHopType.Port;
        if (hopIndex == totalHops / 2) return SimRouteHopType.ClassificationYard;
        if (hopIndex % 2 != 0) return SimRouteHopType.ClassificationYard;
        return SimRouteHopType.Interchange;
    }

    private static string GetYardName(string originCode, string destCode, int hopIndex)
    {
        // Only hop index 1 draws from the origin's yard list; later hops draw from the
        // destination's.
        var regionCode = hopIndex <= 1 ? originCode : destCode;
        if (RegionYards.TryGetValue(regionCode, out var yards) && yards.Length > 0)
            return yards[_rng.Next(yards.Length)];
        return GenericYards[_rng.Next(GenericYards.Length)];
    }

    /// <summary>
    /// The projection fixes the JSON field set and writes HopType as its enum name.
    /// </summary>
    private static string SerializeHops(List<SimRouteHop> hops) =>
        JsonSerializer.Serialize(hops.Select(h => new { h.Name, h.Region, h.CumulativeDistanceMiles, h.SegmentDistanceMiles, h.SegmentSpeedMph, HopType = h.HopType.ToString() }));

    /// <summary>
    /// Fallback used when a lookup fails: 500 miles at Low congestion, with two placeholder hops
    /// and an empty JSON array. For example, an unknown era at Other priority gives 25 × 0.85 =
    /// 21.25 mph, which is 510 miles per day, so 1 day.
    /// </summary>
    private SimRoute CreateDefaultRoute(SimLoadPriority priority, string eraCode)
    {
        const decimal defaultDistance = 500m;
        var speed = GetCorridorSpeed(eraCode, priority, "Low");
        var transitDays = GetEstimatedTransitDays(defaultDistance, speed);
        return new SimRoute
        {
            TotalDistanceMiles = defaultDistance, AverageSpeedMph = speed, EstimatedTransitDays = transitDays,
            Hops = [new SimRouteHop { Name = "Origin", Region = "Unknown", HopType = SimRouteHopType.Origin },
                    new SimRouteHop { Name = "Destination", Region = "Unknown", CumulativeDistanceMiles = defaultDistance,
                        SegmentDistanceMiles = defaultDistance, HopType = SimRouteHopType.Destination }],
            RouteHopsJson = "[]"
        };
    }

    private enum RouteClassification { IntraRegion, Adjacent, CrossCountry, International, PortRoute }
}
