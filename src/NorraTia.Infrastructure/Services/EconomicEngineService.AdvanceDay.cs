/*
 * Runs one simulated day of the demand engine. AdvanceDayAsync walks the era's producing regional
 * factors, turns each factor's daily tonnage into a capped shipment count, and hands that count to
 * the network seeding pass. It also passes a random source seeded per tuple and sums the returned
 * shipments, legs and tagged counts. Everything goes through one shared context that is saved once
 * at the end. LoadAnchorBudgetsAsync picks, for each economy industry, the top-share layout anchor
 * valid in an era.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services.Economy;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Entities.Simulation;

namespace NorraTia.Infrastructure.Services
{
    public partial class EconomicEngineService : IEconomicEngineService, IDemandTranslationService, IShipmentRoutingService, IDemandEngine
    {
        /// <summary>
        /// Advances the demand engine by one sim day: every producing (region, commodity) factor of the era is
        /// turned into a whole number of shipments, which are materialized with their legs and saved.
        /// </summary>
        public async Task<DemandEngineDayResult> AdvanceDayAsync(DateTime simDate, string eraCode, CancellationToken ct = default)
        {
            var shipments = 0;
            var legs = 0;
            var tagged = 0;
            var tuples = 0;

            // Ordering by Id keeps the processing order of tuples the same from run to run.
            var factors = await _context.Set<SimCommodityRegionalFactor>()
                .Include(rf => rf.Region)
                .Include(rf => rf.CommodityType)
                .Where(rf => rf.EraCode == eraCode && rf.ProductionPct > 0m)
                .OrderBy(rf => rf.Id)
                .ToListAsync(ct);

            foreach (var factor in factors)
            {
                // Factors whose region or commodity did not load are skipped and are not counted
                // as tuples.
                if (factor.CommodityType == null || factor.Region == null)
                {
                    continue;
                }

                tuples++;
                var commodityCode = factor.CommodityType.Code;
                var countryCode = factor.Region.CountryCode;

                var dailyTonnage = await DailyTonnageForAsync(eraCode, factor, simDate, ct);
                // Tonnage is divided by 453.59, rounded with the default to-even midpoint rule,
                // and clamped to 0..MaxShipmentsPerTuple. For example, 1000 gives about 2.2, so 2
                // shipments, while 226.795 gives exactly 0.5, which rounds to 0 and skips the
                // tuple. Negative tonnage also clamps to 0.
                var shipmentCount = (int)Math.Clamp(Math.Round(dailyTonnage / 453.59m), 0m, MaxShipmentsPerTuple);
                if (shipmentCount == 0)
                {
                    continue;
                }

                // The seed is built from date, era, region code and commodity, so re-running the
                // same day for the same tuple draws the same sequence.
                var rng = DemandSampling.SeededRandom(simDate, eraCode, factor.Region.Code, commodityCode);
                var (tupleShipments, tupleLegs, tupleTagged) = await CommitDemandSeedingNetworkPassFromCountrySharesAsync(simDate, eraCode, commodityCode, countryCode, shipmentCount, rng, ct);
                shipments += tupleShipments;
                legs += tupleLegs;
                tagged += tupleTagged;
            }

            // Changes tracked across every tuple are saved together in this single call.
            await _context.SaveChangesAsync(ct);

            _logger.LogInformation(
                "Demand engine AdvanceDay {SimDate:yyyy-MM-dd} ({Era}): {Shipments} shipments, {Legs} legs, {Tagged} player-tagged across {Tuples} (region,commodity) tuples.",
                simDate, eraCode, shipments, legs, tagged, tuples);

            // The diagnostic note is set only when no shipments came out of the whole day;
            // otherwise it is null.
            return new DemandEngineDayResult(
                simDate,
                eraCode,
                shipments,
                legs,
                tagged,
                tuples,
                shipments == 0 ? "No commodity flows materialized — verify Sim* L1 seed + IndustryCapability." : null);
        }

        /// <summary>
        /// Loads the layout anchors of the given economy industries that apply to the era and keeps, per economy
        /// industry, the anchor with the highest demand share (ties broken by layout id).
        /// </summary>
        private async Task<Dictionary<Guid, AnchorBudget>> LoadAnchorBudgetsAsync(IReadOnlyList<Guid> economyIndustryIds, string eraCode, CancellationToken ct)
        {
            // An empty id list returns an empty map without querying.
            if (economyIndustryIds.Count == 0)
            {
                return new Dictionary<Guid, AnchorBudget>();
            }

            // IgnoreQueryFilters bypasses any global query filters on both anchors and layout
            // industries.
            var rows = await (
                from a in _context.Set<LayoutIndustryAnchor>().IgnoreQueryFilters()
                join li in _context.Set<LayoutIndustry>().IgnoreQueryFilters() on a.LayoutIndustryId equals li.Id
                where economyIndustryIds.Contains(a.AnchoredEconomyIndustryId)
                select new
                {
                    a.AnchoredEconomyIndustryId,
                    li.LayoutId,
                    li.OrganizationId,
                    a.DemandShare,
                    a.EffectiveFromEra,
                    a.EffectiveToEra
                })
                .ToListAsync(ct);

            var budgets = new Dictionary<Guid, AnchorBudget>();
            // The era window is checked in memory after loading. Rows are sorted by share
            // descending, then layout id, so TryAdd keeps the first row per industry. For example,
            // shares 0.6 and 0.4 keep 0.6, and two rows at 0.5 keep the lower LayoutId.
            foreach (var r in rows
                .Where(r => EraInWindow(eraCode, r.EffectiveFromEra, r.EffectiveToEra))
                .OrderByDescending(r => r.DemandShare)
                .ThenBy(r => r.LayoutId))
            {
                budgets.TryAdd(r.AnchoredEconomyIndustryId, new AnchorBudget(r.LayoutId, r.OrganizationId, r.DemandShare, 0));
            }

            return budgets;
        }
    }
}
