using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Simulation;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Traffic allocation engine that bridges the simulation system with waybill generation.
///
/// Step 1: Get eligible layouts -- layouts with traffic profiles connected to the shared
///         network and matching era. Returns list of LayoutAllocation with capacity data.
///
/// Step 2: Partition daily demand across eligible layouts weighted by effective capacity,
///         which is declared capacity scaled by performance score. A layout with 20 cars/day
///         capacity and 95% OTP gets more traffic than one with 10 cars/day and 60% OTP.
///
/// Step 3: For each layout + commodity allocation, generate actual waybills with the
///         correct commodity type. Origin/destination selection respects what
///         industries produce or accept that commodity type.
///
/// Step 4: Calculate NPC-only traffic = total demand - user allocated.
///         The NPC service only handles the remainder.
/// </summary>
public class TrafficAllocationEngine : ITrafficAllocationEngine
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<TrafficAllocationEngine> _logger;

    // Thread-safe waybill sequence generator to prevent duplicate waybill numbers during concurrent advances
    private static long _waybillSequence = DateTime.UtcNow.Ticks;
    private readonly SemaphoreSlim _waybillGenerationLock = new(1, 1);

    public TrafficAllocationEngine(
        IApplicationDbContext context,
        ILogger<TrafficAllocationEngine> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Allocate daily traffic demand across all eligible layouts.
    /// Returns allocation results showing how carloads split between user and NPC.
    /// </summary>
    public async Task<TrafficAllocationResult> AllocateTrafficAsync(
        DailyTrafficSummary trafficSummary,
        CancellationToken cancellationToken = default)
    {
        // Allocation only computes the split. Waybills are created separately, per layout, through
        // GenerateWaybillsForLayoutAsync.
        var eligibleLayouts = await GetEligibleLayoutsInternalAsync(trafficSummary.EraCode, cancellationToken);
        var result = DistributeTraffic(trafficSummary, eligibleLayouts);

        _logger.LogInformation(
            "Traffic allocation for {GameDate:yyyy-MM-dd} ({Era}): {UserCarloads} user / " +
            "{NpcCarloads} NPC of {TotalCarloads} total across {LayoutCount} layouts",
            trafficSummary.GameDate, trafficSummary.EraCode,
            result.UserAllocatedCarloads, result.NpcAbsorbedCarloads,
            result.TotalDemandCarloads, result.LayoutAllocations.Count);

        return result;
    }

    /// <summary>
    /// Core distribution algorithm. Separated from DB queries to make it testable as a
    /// pure computation.
    ///
    /// Distribution strategy:
    /// 1. Calculate capacity fraction for each layout (layout capacity / total capacity)
    /// 2. For each commodity, distribute proportionally by capacity weight
    /// 3. Clamp per-layout allocation to the layout's effective capacity
    /// 4. Overflow above total capacity goes to NPC
    /// </summary>
    internal static NorraTia.Application.DTOs.Simulation.TrafficAllocationResult DistributeTraffic(
        DailyTrafficSummary trafficSummary,
        IReadOnlyList<LayoutAllocation> eligibleLayouts)
    {
        // Returning early here means NPC takes every commodity, including entries with zero
        // demand, which the main path would filter out.
        if (eligibleLayouts.Count == 0)
        {
            // No eligible layouts: everything is NPC traffic
            return BuildAllNpcResult(trafficSummary);
        }

        // Total capacity across all eligible layouts
        var totalCapacity = eligibleLayouts.Sum(l => l.EffectiveCapacity);

        var layoutAllocations = new List<LayoutAllocation>();
        var commodityUserTotals = new Dictionary<string, int>(); // commodity code -> total user carloads

        // Allocate each layout's share
        foreach (var layout in eligibleLayouts)
        {
            // Each layout's weight is its effective capacity divided by the sum. Example:
            // capacities 18 and 6 give weights 0.75 and 0.25.
            var capacityFraction = totalCapacity > 0
                ? (decimal)layout.EffectiveCapacity / totalCapacity
                : 0m;

            var commodityAllocations = new List<CommodityAllocation>();
            var layoutTotalCarloads = 0;

            foreach (var demand in trafficSummary.CommodityDemands)
            {
                // Each layout's share of this commodity's demand, proportional to capacity
                var rawAllocation = (int)Math.Round(demand.FinalDailyCarloads * capacityFraction);

                // Clamp to layout's remaining capacity
                var remainingCapacity = layout.EffectiveCapacity - layoutTotalCarloads;
                // Both bounds apply: the proportional share is rounded, so several commodities
                // rounding up could push the sum past EffectiveCapacity. Example: capacity 10,
                // fraction 0.5, demands 7 and 7 give 4 and 4, within 10. Clamping to what remains
                // keeps a layout's total at or below its capacity, and Math.Max(0, ...) stops a
                // negative remainder from turning into a negative allocation.
                var allocated = Math.Min(rawAllocation, Math.Max(0, remainingCapacity));

                // Also cap at this commodity's demand not yet given to earlier layouts
                var remainingDemand = demand.FinalDailyCarloads
                    - commodityUserTotals.GetValueOrDefault(demand.CommodityCode, 0);
                allocated = Math.Min(allocated, Math.Max(0, remainingDemand));

                if (allocated > 0)
                {
                    commodityAllocations.Add(new CommodityAllocation
                    {
                        CommodityCode = demand.CommodityCode,
                        CommodityName = demand.CommodityName,
                        CarloadsAllocated = allocated,
                        DefaultCarType = demand.DefaultCarType,
                        WeightPerCarTons = demand.WeightPerCarTons
                    });

                    layoutTotalCarloads += allocated;

                    // Track total user allocation per commodity
                    if (!commodityUserTotals.ContainsKey(demand.CommodityCode))
                        commodityUserTotals[demand.CommodityCode] = 0;
                    // These totals are keyed by commodity code. If two demand entries share a
                    // code, their user carloads are summed, and each entry's NPC remainder is
                    // computed against that combined total.
                    commodityUserTotals[demand.CommodityCode] += allocated;
                }
            }

            // Layouts that received nothing are omitted from the result rather than listed with
            // zero.
            if (layoutTotalCarloads > 0)
            {
                // A `with` copy is used so the input list of eligible layouts is left unchanged.
                layoutAllocations.Add(layout with
                {
                    AllocatedCarloads = layoutTotalCarloads,
                    CommodityAllocations = commodityAllocations
                });
            }
        }

        // NPC absorption = total demand - user allocated per commodity
        var npcAbsorptions = trafficSummary.CommodityDemands
            .Select(d => new NpcCommodityAbsorption
            {
                CommodityCode = d.CommodityCode,
                CommodityName = d.CommodityName,
                TotalDemand = d.FinalDailyCarloads,
                UserAllocated = commodityUserTotals.GetValueOrDefault(d.CommodityCode, 0)
            })
            .Where(n => n.NpcAbsorbed > 0)
            .ToList();

        return new TrafficAllocationResult
        {
            GameDate = trafficSummary.GameDate,
            EraCode = trafficSummary.EraCode,
            TotalDemandCarloads = trafficSummary.TotalCarloads,
            LayoutAllocations = layoutAllocations,
            NpcAbsorptions = npcAbsorptions
        };
    }

    /// <summary>
    /// Get eligible layouts with their traffic profiles. Returns a list of LayoutAllocation
    /// DTOs representing capacity and performance.
    /// </summary>
    public async Task<IReadOnlyList<LayoutAllocation>> GetEligibleLayoutsAsync(
        string eraCode,
        CancellationToken cancellationToken = default)
    {
        return await GetEligibleLayoutsInternalAsync(eraCode, cancellationToken);
    }

    private async Task<List<LayoutAllocation>> GetEligibleLayoutsInternalAsync(
        string eraCode,
        CancellationToken cancellationToken)
    {
        var operatingEra = MapEraCodeToRailroadEra(eraCode);

        // Get layouts with traffic profiles that are eligible to share traffic.
        var eligibleLayouts = await _context.Layouts
            .AsNoTracking()
            .Include(l => l.TrafficProfile)
            .Where(l =>
                l.DeletedAt == null &&
                l.TrafficProfile != null &&
                l.TrafficProfile.IsConnectedToSharedNetwork &&
                l.TrafficProfile.SharedNetworkEra == operatingEra)
            .Select(l => new
            {
                l.Id,
                l.Name,
                l.OrganizationId,
                Profile = l.TrafficProfile!
            })
            .ToListAsync(cancellationToken);

        return eligibleLayouts.Select(l =>
        {
            // Performance multiplier: average of OTP and CSAT (0-1 scale)
            var performanceScore = (l.Profile.OnTimePerformance + l.Profile.CustomerSatisfaction) / 2m;

            // Effective capacity = declared capacity * performance
            var effectiveCapacity = (int)(l.Profile.DailyCarCapacity * performanceScore);

            return new LayoutAllocation
            {
                LayoutId = l.Id,
                LayoutName = l.Name,
                OrganizationId = l.OrganizationId,
                DeclaredCapacity = l.Profile.DailyCarCapacity,
                EffectiveCapacity = Math.Max(1, effectiveCapacity), // Minimum 1 car capacity
                PerformanceScore = Math.Round(performanceScore, 3),
                AllocatedCarloads = 0, // Will be set during allocation
                CommodityAllocations = Array.Empty<CommodityAllocation>()
            };
        }).ToList();
    }

    /// <summary>
    /// Generate actual waybills for a layout's allocation.
    /// Selects origin and destination industries that actually handle the commodity type,
    /// rather than picking random industries from the shared pool:
    /// 1. Load all industries available on this layout
    /// 2. For each commodity in the allocation, filter industries that can either
    ///    produce or consume that commodity
    /// 3. Create waybills with proper origin/destination/commodity pairing
    /// </summary>
    public async Task<int> GenerateWaybillsForLayoutAsync(
        LayoutAllocation layoutAllocation,
        DateTime gameDate,
        CancellationToken cancellationToken = default)
    {
        // Acquire lock to prevent concurrent waybill generation with overlapping sequence numbers
        await _waybillGenerationLock.WaitAsync(cancellationToken);
        try
        {
            return await GenerateWaybillsCoreAsync(layoutAllocation, gameDate, cancellationToken);
        }
        finally
        {
            _waybillGenerationLock.Release();
        }
    }

    private async Task<int> GenerateWaybillsCoreAsync(
        LayoutAllocation layoutAllocation,
        DateTime gameDate,
        CancellationToken cancellationToken)
    {
        // Get all active industries for this layout
        var industries = await _context.LayoutIndustries
            .AsNoTracking()
            .Where(i => i.LayoutId == layoutAllocation.LayoutId && i.IsActive && i.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // At least two industries are needed so that origin and destination can differ. The
        // producer fallback and the self-shipping swap below both rely on this.
        if (industries.Count < 2)
        {
            _logger.LogWarning(
                "Layout {LayoutId} has fewer than 2 active industries. Cannot generate waybills",
                layoutAllocation.LayoutId);
            return 0;
        }

        var waybillsCreated = 0;

        foreach (var commodityAllocation in layoutAllocation.CommodityAllocations)
        {
            // Filter industries that can handle this commodity
            // An industry handles a commodity if:
            //   - AcceptedCargoTypes contains this commodity, OR
            //   - ProducedCargoTypes contains this commodity (pickup at a supplier)
            var consumerIndustries = industries
                .Where(i => IndustryAcceptsCommodity(i, commodityAllocation.CommodityCode))
                .ToList();

            var producerIndustries = industries
                .Where(i => IndustryProducesCommodity(i, commodityAllocation.CommodityCode))
                .ToList();

            // If no industry handles this commodity, no waybills are generated for it
            if (consumerIndustries.Count == 0 && producerIndustries.Count == 0)
            {
                continue;
            }

            // When only one side is listed, fall back to the first industry as destination
            // or the second industry as origin
            if (consumerIndustries.Count == 0)
            {
                // An industry with an empty AcceptedCargoTypes already counts as a consumer, so
                // this fallback applies only when every industry lists accepted cargo and none
                // lists this code.
                consumerIndustries = industries.Take(1).ToList();
            }
            if (producerIndustries.Count == 0)
            {
                // This needs at least two industries, which the count check above guarantees, so
                // Skip(1) always yields one element.
                producerIndustries = industries.Skip(1).Take(1).ToList();
            }

            // Generate one waybill per carload in this commodity allocation
            for (var i = 0; i < commodityAllocation.CarloadsAllocated; i++)
            {
                // Round-robin through producers and consumers for variation
                var origin = producerIndustries[i % producerIndustries.Count];
                var destination = consumerIndustries[i % consumerIndustries.Count];

                // Ensure origin != destination (avoid self-shipping)
                if (origin.Id == destination.Id && industries.Count > 1)
                {
                    // This only triggers when the round-robin lands on the same industry for both
                    // ends, which can happen when one industry both produces and accepts the
                    // commodity. The count check after the early return guarantees another
                    // industry exists, so First cannot throw.
                    destination = industries.First(ind => ind.Id != origin.Id);
                }

                // Generate unique waybill number with the game date
                var sequence = Interlocked.Increment(ref _waybillSequence);
                var waybillNumber = $"WB-{gameDate:yyyyMMdd}-{sequence:D8}";

                var waybill = Waybill.Create(
                    organizationId: layoutAllocation.OrganizationId,
                    layoutId: layoutAllocation.LayoutId,
                    waybillNumber: waybillNumber,
                    originIndustryId: origin.Id,
                    destinationIndustryId: destination.Id,
                    commodity: commodityAllocation.CommodityName,
                    priority: WaybillPriority.Normal);

                // Set rich commodity details on the waybill
                waybill.SetCommodityDetails(
                    commodityCode: commodityAllocation.CommodityCode,
                    weightTons: commodityAllocation.WeightPerCarTons,
                    carRequirements: $"[\"{commodityAllocation.DefaultCarType}\"]");

                _context.Waybills.Add(waybill);
                waybillsCreated++;
            }
        }

        if (waybillsCreated > 0)
        {
            // Waybills are saved in a single batch per layout, so a failure leaves none of this
            // layout's waybills persisted. The save is skipped when nothing was added.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Generated {WaybillCount} waybills for layout {LayoutName} ({LayoutId}) on {GameDate:yyyy-MM-dd}",
                waybillsCreated, layoutAllocation.LayoutName, layoutAllocation.LayoutId, gameDate);
        }

        return waybillsCreated;
    }

    // ========== HELPERS ==========

    /// <summary>
    /// Map era codes (strings like "EARLYSTEAM", "STEAM") to the RailroadEra enum.
    /// The simulation system uses string era codes; the traffic profile system uses
    /// the typed RailroadEra enum.
    /// </summary>
    static RailroadEra MapEraCodeToRailroadEra(string eraCode)
    {
        // An unknown or unlisted code falls through to Modern and does not fail. LATESTEAM shares
        // the Steam enum with STEAM, so layouts of both eras receive the same traffic. A null
        // eraCode throws here.
        return eraCode.ToUpperInvariant() switch
        {
            "EARLYSTEAM" => RailroadEra.Earlysteam,
            "STEAM" => RailroadEra.Steam,
            "LATESTEAM" => RailroadEra.Steam,
            "TRANSITION" => RailroadEra.DieselTransition,
            "MODERN" => RailroadEra.Modern,
            "CURRENT" => RailroadEra.Contemporary,
            _ => RailroadEra.Modern // Default to modern era
        };
    }

    /// <summary>
    /// Check if a layout can handle a specific commodity.
    /// All eligible layouts currently receive all commodities; industry-level
    /// filtering applies during waybill generation.
    /// </summary>
    static bool LayoutHandlesCommodity(LayoutAllocation layout, DemandCalculationResult demand)
    {
        // This always returns true and is not called from the shown methods.
        return true;
    }

    /// <summary>
    /// Check if an industry accepts/consumes a specific commodity.
    /// Uses the pipe-separated AcceptedCargoTypes field from LayoutIndustry.
    /// </summary>
    static bool IndustryAcceptsCommodity(LayoutIndustry industry, string commodityCode)
    {
        if (string.IsNullOrEmpty(industry.AcceptedCargoTypes))
            return true; // No restrictions = accepts everything

        // This is a substring match on the whole pipe-separated string, not a per-entry
        // comparison, so a code that appears inside a longer code also matches.
        return industry.AcceptedCargoTypes.Contains(commodityCode, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Check if an industry produces/supplies a specific commodity.
    /// Uses the pipe-separated ProducedCargoTypes field from LayoutIndustry.
    /// </summary>
    static bool IndustryProducesCommodity(LayoutIndustry industry, string commodityCode)
    {
        if (string.IsNullOrEmpty(industry.ProducedCargoTypes))
            return false; // No production listed = doesn't produce

        // This uses the same substring match as IndustryAcceptsCommodity. An empty produced list
        // returns false here, whereas an empty accepted list returns true, so every unrestricted
        // industry counts as a consumer.
        return industry.ProducedCargoTypes.Contains(commodityCode, StringComparison.OrdinalIgnoreCase);
    }

    static NorraTia.Application.DTOs.Simulation.TrafficAllocationResult BuildAllNpcResult(
        NorraTia.Application.DTOs.Simulation.DailyTrafficSummary trafficSummary)
    {
        return new TrafficAllocationResult
        {
            GameDate = trafficSummary.GameDate,
            EraCode = trafficSummary.EraCode,
            TotalDemandCarloads = trafficSummary.TotalCarloads,
            LayoutAllocations = Array.Empty<LayoutAllocation>(),
            NpcAbsorptions = trafficSummary.CommodityDemands
                .Select(d => new NpcCommodityAbsorption
                {
                    CommodityCode = d.CommodityCode,
                    CommodityName = d.CommodityName,
                    TotalDemand = d.FinalDailyCarloads,
                    UserAllocated = 0
                })
                .ToList()
        };
    }
}
