/*
 * Seeds demand for one commodity from one origin country by drawing up to n volume-weighted
 * origin/destination industry pairs and materializing one shipment per pair. Each origin with a
 * player anchor gets a budget from its share of the drawn pairs, capped by its daily shipment
 * ceiling. Pairs draw that budget down as player shipments, and the rest become AI shipments with
 * a retention date.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Queries.Economy;
using NorraTia.Application.Services.Economy;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

public partial class EconomicEngineService : IEconomicEngineService, IDemandTranslationService, IShipmentRoutingService, IDemandEngine
{
    private async Task<(int Shipments, int Cargo, int PlayerShipments)> CommitDemandSeedingNetworkPassFromCountrySharesAsync(
        DateTime simDate,
        string eraCode,
        string commodity,
        string originCountry,
        int n,
        Random rng,
        CancellationToken ct)
    {
        (int ShipShipments, int ShipCargo, int PlayerShipments) demands;
        var origins = await OriginCandidatesAsync(commodity, originCountry, ct);
        if (origins.Count == 0)
        {
            return (0, 0, 0);
        }

        // Destinations are consuming industries in countries that consume the commodity in this
        // era.
        var countriesWantingCustomerGoods = await GetConsumingCountriesAsync(eraCode, commodity, ct);
        var destinations = await GetConsumingIndustriesAsync(countriesWantingCustomerGoods, commodity, ct);
        if (destinations.Count == 0)
        {
            return (0, 0, 0);
        }

        var retentionDate = ComputeAiRetentionDate(simDate);
        var rGraph = await LoadRoutingSubgraphForCountryAsync(originCountry, ct);

        var pairsToMaterialize = new List<(Guid OriginLayout, Guid DestLayout)>(n);
        for (var k = 0; k < n; k++)
        {
            var oId = NorraTia.Application.Services.Economy.DemandSampling.WeightedPick(origins, rng);
            var dId = NorraTia.Application.Services.Economy.DemandSampling.WeightedPick(destinations, rng);
            // A draw is dropped when either pick is Guid.Empty or origin equals destination, so
            // fewer than n pairs can result.
            if (oId == Guid.Empty || dId == Guid.Empty || oId == dId)
            {
                continue;
            }

            pairsToMaterialize.Add((oId, dId));
        }

        if (pairsToMaterialize.Count == 0)
        {
            return (0, 0, 0);
        }

        var distinctOrigins = pairsToMaterialize.Select(p => p.OriginLayout).Distinct().ToList();
        var originAnchorsByLayout = await LoadAnchorBudgetsAsync(distinctOrigins, eraCode, ct);
        var originAnchors = new Dictionary<Guid, AnchorBudget>();
        foreach (var originGroup in pairsToMaterialize.GroupBy(p => p.OriginLayout))
        {
            if (!originAnchorsByLayout.TryGetValue(originGroup.Key, out var anchor))
            {
                continue;
            }

            // For example, 10 pairs with DemandShare 0.25 gives Math.Round(2.5), which is 2
            // because Math.Round rounds halves to even; a ceiling of 1 then lowers the budget to
            // 1.
            var share = (int)Math.Round(originGroup.Count() * anchor.DemandShare);
            var ceiling = await LayoutDailyShipmentCeilingAsync(anchor.LayoutId, ct);
            // A ceiling of zero or less leaves the share uncapped.
            var budget = ceiling > 0 ? Math.Min(share, ceiling) : share;
            if (budget > 0)
            {
                // Only origins with a positive budget are stored, so all pairs from any other
                // origin fall through to AI shipments.
                originAnchors[originGroup.Key] = anchor with { Budget = budget };
            }
        }

        demands = (0, 0, 0);
        foreach (var pair in pairsToMaterialize)
        {
            var player = PlayerInvolvement.Ai;
            var intent = Array.Empty<Guid>();
            if (originAnchors.TryGetValue(pair.OriginLayout, out var ob) && ob.Budget > 0)
            {
                player = PlayerInvolvement.Player;
                intent = new[] { ob.LayoutId };
                // The record is replaced with a decremented copy, so with budget 2 only the first
                // two pairs from that origin become player shipments.
                originAnchors[pair.OriginLayout] = ob with { Budget = ob.Budget - 1 };
            }

            // One routing subgraph, loaded for the origin country, is reused for every pair; only
            // AI shipments receive the retention date.
            var d = await MaterializeOneShipmentAsync(
                simDate,
                eraCode,
                commodity,
                pair.OriginLayout,
                pair.DestLayout,
                player,
                NorraTia.Domain.Constants.SettlementSystem.ClearingBankOrganizationId,
                intent,
                player == PlayerInvolvement.Ai ? retentionDate : null,
                rGraph,
                true,
                ct);
            // The totals are pairs materialized, summed first item of each result (cargo), and
            // player shipments.
            demands = (demands.Item1 + 1, demands.Item2 + d.Item1, demands.Item3 + (player != PlayerInvolvement.Ai ? 1 : 0));
        }

        return demands;
    }

    private async Task<IReadOnlyList<(Guid LayoutId, decimal W)>> OriginCandidatesAsync(
        string commodity,
        string country,
        CancellationToken ct)
    {
        // An industry appears once per matching capability row, weighted by that row's
        // MonthlyVolume. Direction must be origin or both. Ordering by Id keeps the list order
        // fixed, so the same rng state yields the same weighted picks.
        return await _context.Set<EconomyIndustry>()
            .Join(
                _context.Set<IndustryCapability>(),
                i => i.Id,
                c => c.EconomyIndustryId,
                (i, c) => new { i, c })
            .Where(x =>
                x.i.CountryCode == country
                && x.c.CommodityCode == commodity
                && (x.c.Direction == OriginDir || x.c.Direction == BothDir))
            .OrderBy(x => x.i.Id)
            .Select(x => new ValueTuple<Guid, decimal>(
                x.i.Id,
                x.c.MonthlyVolume))
            .ToListAsync(ct);
    }
}
