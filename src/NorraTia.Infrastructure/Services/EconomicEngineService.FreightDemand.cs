/*
 * Turns a layout's industry anchors into shipment rows. For each anchor whose era window admits
 * the era, every capability's monthly volume is scaled by the seasonal multiplier and the anchor's
 * demand share, then converted to daily cars. If those daily cars sum past the layout's throughput
 * ceiling, all drafts shrink by one common factor. Each draft is split into tickets, and each
 * ticket whose endpoints resolve becomes one shipment. All rows are saved together at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services
{
    public partial class EconomicEngineService : IEconomicEngineService, IDemandTranslationService,
        IShipmentRoutingService, IDemandEngine
    {
        /// <summary>Translates the layout's anchors' industry capabilities into concrete Shipment
        /// freight rows (cars/day, commodity, non-substitutable origin/destination) beneath the
        /// layout, WITHOUT running them — the re-runnable macro pass (EconEngine-Activation slice A).
        /// Empty when the layout has no anchors or its anchors have no capability rows.</summary>
        public async Task<FreightMaterializationResult> MaterializeFreightDemandAsync(
            Guid layoutId, DateTime gameDate, string eraCode, CancellationToken ct = default)
        {
            // The demand envelope: translated demand cannot exceed what this layout, staffed and
            // open, can physically process in a month.
            var ceiling = await ComputeLayoutMonthlyThroughputAsync(layoutId, ct);
            // Dividing by 30 turns the monthly ceiling into cars per day, the same unit the drafts
            // use below.
            decimal ceilingCarsPerDay = ceiling.MonthlyCeilingCars / 30m;

            // The join keeps only anchors on industries of this layout and carries each industry's
            // OrganizationId along for its shipments.
            var anchors = await _context.Set<LayoutIndustryAnchor>()
                .Join(_context.Set<LayoutIndustry>(), a => a.LayoutIndustryId, li => li.Id,
                    (a, li) => new { a, li })
                .Where(x => x.li.LayoutId == layoutId)
                .Select(x => new { Anchor = x.a, x.li.OrganizationId })
                .ToListAsync(ct);

            decimal totalTimesSeason = 0;
            var drafts = new List<FreightDraft>();
            foreach (var x in anchors)
            {
                // EconEngine-ErasAndState-D: honor the anchor's era version window.
                if (!EraInWindow(eraCode, x.Anchor.EffectiveFromEra, x.Anchor.EffectiveToEra)) continue;
                var caps = await _context.Set<IndustryCapability>()
                    .Where(c => c.EconomyIndustryId == x.Anchor.AnchoredEconomyIndustryId).ToListAsync(ct);
                foreach (var cap in caps)
                {
                    decimal mul = await GetSeasonalMultiplierFromSeedDataAsync(cap.CommodityCode, eraCode, gameDate.Month, ct);
                    // For example, volume 300, multiplier 1.2 and share 0.5 give 300 × 1.2 × 0.5 /
                    // 30 = 6 cars per day.
                    decimal cars = cap.MonthlyVolume * mul * x.Anchor.DemandShare / 30m;
                    // Drafts of zero or fewer cars are skipped, so they add nothing to the total
                    // used for capping.
                    if (cars <= 0) continue;
                    drafts.Add(new FreightDraft(x.Anchor, x.OrganizationId, cap, cars));
                    totalTimesSeason += cars;
                }
            }

            // A zero ceiling turns capping off, so the division on the next line never divides by
            // zero.
            bool capped = totalTimesSeason > ceilingCarsPerDay && ceilingCarsPerDay > 0;
            // One factor scales every draft by the same ratio; a ceiling of 10 against a total of
            // 20 halves each draft.
            decimal globalScale = capped ? ceilingCarsPerDay / totalTimesSeason : 1m;

            int materialized = 0, ticketsRequested = 0;
            foreach (var d in drafts)
            {
                int headline = (int)Math.Round(d.Cars * globalScale);
                // Any positive headline yields at least one ticket: 12 cars gives round(2.4) = 2
                // tickets, while 2 cars gives round(0.4) = 0, raised to 1.
                int tickets = headline <= 0 ? 0 : Math.Max(1, (int)Math.Round(headline / 5.0));
                for (int i = 0; i < tickets; i++)
                {
                    // Endpoints are resolved again for each ticket, so one draft's tickets may
                    // land on different origin and destination pairs.
                    var (oid, did, invo) = await ResolveEndpointsAsync(d.Anchor, d.Cap, ct);
                    if (oid.HasValue && did.HasValue)
                    {
                        await MaterializeOneShipmentAsync(gameDate, eraCode, d.Cap.CommodityCode,
                            oid.Value, did.Value, invo, d.OrganizationId, new[] { layoutId },
                            null, EmptyRoutingGraph, false, ct);
                        materialized++;
                        // This adds 5 for each shipment made, not the headline, so it can differ
                        // from the cars actually drafted.
                        ticketsRequested += 5;
                    }
                    // else: no demander at/beneath this layout — the anchor is inert.
                }
            }
            // Nothing is persisted until this single save runs after every shipment has been
            // built.
            await _context.SaveChangesAsync(ct);
            // The fourth value is ticketsRequested × 90718 / 1000, and the message is set only
            // when capping occurred.
            return new FreightMaterializationResult(layoutId, materialized, ticketsRequested,
                ticketsRequested * 90718m / 1000m,
                capped, capped
                    ? $"Translated demand exceeded the ~{ceiling.MonthlyCeilingCars} cars/month ceiling; capped. Add spots, operate more sessions, or trim match shares."
                    : null);
        }
    }
}
