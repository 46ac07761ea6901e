using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Queries.Economy;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Services.Economy;
using NorraTia.Infrastructure.Services.Economy.Ingestion;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Helpers the engine's pieces share: era windows, endpoint and routing-graph lookups, carrier
/// pricing, commodity volume and the layout's monthly throughput ceiling.
/// </summary>
public partial class EconomicEngineService
{
    private const string OriginDir = nameof(FlowDirection.Origin);
    private const string DestinationDir = nameof(FlowDirection.Destination);
    private const string BothDir = nameof(FlowDirection.Both);

    private static readonly EconomyRoutingGraphDto EmptyRoutingGraph = new();

    /// <summary>Variance draws share one generator; the lock serializes them.</summary>
    private static readonly Random _random = new();
    private static readonly Lock _randomLock = new();

    /// <summary>The payload of a BridgedShipmentEvent: both sides of the custody exchange.</summary>
    private sealed partial record BridgedEventPayload(
        Guid FromOrganizationId,
        Guid FromLayoutId,
        Guid ToOrganizationId,
        Guid ToLayoutId,
        Guid EndpointNodeId,
        string Protocol,
        string PerDiemPolicy,
        Guid AgreementId,
        Guid? EdiTransactionLogId);

    /// <summary>
    /// True when the era lies inside the [from, to] window; a bound that is not a known era leaves
    /// that side open.
    /// </summary>
    private static bool EraInWindow(string eraCode, string? fromEra, string? toEra)
    {
        if (!Enum.TryParse<RailroadEra>(eraCode, out var era))
            return true;
        if (Enum.TryParse<RailroadEra>(fromEra, out var from) && era < from)
            return false;
        return !(Enum.TryParse<RailroadEra>(toEra, out var to) && era > to);
    }

    /// <summary>The era's population from the center's era-keyed JSON; 0 when absent or malformed.</summary>
    private static long ParseEraPopulation(string populationByEraJson, string eraCode)
    {
        try
        {
            var byEra = JsonSerializer.Deserialize<Dictionary<string, long>>(populationByEraJson);
            return byEra != null && byEra.TryGetValue(eraCode, out var pop) ? pop : 0;
        }
        catch (JsonException)
        {
            return 0;
        }
    }

    private static PopulationCenter? NearestOtherCenter(PopulationCenter center, IReadOnlyList<PopulationCenter> centers) =>
        centers.Where(c => c.Id != center.Id)
            .MinBy(c => HaversineKm(center.Latitude, center.Longitude, c.Latitude, c.Longitude));

    private static double HaversineKm(decimal latA, decimal lonA, decimal latB, decimal lonB) =>
        (double)GeometryImportHelper.HaversineKm(new GeometryImportHelper.LatLon(latA, lonA), new GeometryImportHelper.LatLon(latB, lonB));

    private static bool LedgerInvolvesLayout(ShipmentLedger ledger, Guid layoutId) =>
        SettlementAccrualService.LedgerInvolvesLayout(ledger, layoutId);

    private async Task<Guid?> NearestNodeOfIndustryAsync(Guid economyIndustryId, CancellationToken ct) =>
        await _context.Set<EconomyIndustry>()
            .Where(i => i.Id == economyIndustryId)
            .Select(i => i.NearestNodeId)
            .FirstOrDefaultAsync(ct);

    /// <summary>The sequence the ledger's next event takes: one past its highest, 1 for the first.</summary>
    private async Task<int> NextShipmentEventSequenceAsync(Guid ledgerId, CancellationToken ct) =>
        (await _context.Set<ShipmentEvent>()
            .Where(e => e.ShipmentId == ledgerId)
            .MaxAsync(e => (int?)e.Sequence, ct) ?? 0) + 1;

    /// <summary>
    /// The layout's first active network connection joined to an economy node, with that node's
    /// country and region; null when the layout has none.
    /// </summary>
    private async Task<EndpointResolution?> ResolveEndpointAsync(Guid layoutId, CancellationToken ct) =>
        await _context.Set<LayoutNetworkConnection>()
            .Where(c => c.LayoutId == layoutId && c.IsActive && c.GraphNodeId != null)
            .OrderBy(c => c.CreatedAt)
            .Join(_context.Set<EconomyNode>(), c => c.GraphNodeId, n => (Guid?)n.Id,
                (c, n) => new EndpointResolution(c.Id, c.ConnectionType, n.Id, n.CountryCode, n.RegionCode ?? string.Empty))
            .FirstOrDefaultAsync(ct);

    private Task<EconomyRoutingGraphDto> LoadRoutingSubgraphAsync(EndpointResolution? endpoint, Guid tenantId, CancellationToken ct) =>
        endpoint is null
            ? Task.FromResult(EmptyRoutingGraph)
            : LoadRoutingGraphAsync(endpoint.CountryCode, tenantId, ct);

    private Task<EconomyRoutingGraphDto> LoadRoutingSubgraphForCountryAsync(string countryCode, CancellationToken ct) =>
        LoadRoutingGraphAsync(countryCode, null, ct);

    private async Task<EconomyRoutingGraphDto> LoadRoutingGraphAsync(string countryCode, Guid? tenantId, CancellationToken ct)
    {
        var graph = await _queryDispatcher.DispatchAsync(
            new GetEconomyGraphForRoutingQuery { CountryCode = countryCode, TenantId = tenantId }, ct);
        return graph.IsSuccess && graph.Value is not null ? graph.Value : EmptyRoutingGraph;
    }

    /// <summary>
    /// The highest-capacity carrier serving the segment's corridor in the era, priced from its
    /// rate card per ton-km when a commodity is given; passenger segments get a carrier only.
    /// </summary>
    private async Task<(Guid? carrierId, decimal? rate, long? chargeMicroCents)> AssignCarrierAsync(
        RouteSegment seg, string? commodity, string eraCode, Guid tenantId, decimal weightKg, CancellationToken ct)
    {
        var carriers = await _queryDispatcher.DispatchAsync(new GetCarriersForCorridorQuery
        {
            FromNodeId = seg.FromNodeId, ToNodeId = seg.ToNodeId, Mode = seg.Mode, TenantId = tenantId, Era = eraCode,
        }, ct);
        var carrier = carriers.IsSuccess ? carriers.Value?.FirstOrDefault() : null;
        if (carrier is null)
            return (null, null, null);
        if (commodity is null)
            return (carrier.Id, null, null);

        var cards = await _queryDispatcher.DispatchAsync(new GetCarrierRateCardQuery
        {
            CarrierId = carrier.Id, CommodityCode = commodity, Mode = seg.Mode, Era = eraCode, TenantId = tenantId,
        }, ct);
        var rate = cards.IsSuccess ? cards.Value?.FirstOrDefault()?.RatePerTonKm : null;
        if (rate is null)
            return (carrier.Id, null, null);

        // Metric tonnes × km × rate per ton-km, in micro-cents (10^6 per currency unit).
        var charge = (long)Math.Round(weightKg / 1000m * seg.DistanceKm * rate.Value * 1_000_000m, MidpointRounding.AwayFromZero);
        return (carrier.Id, rate, charge);
    }

    /// <summary>
    /// Annual carloads of the commodity for the year, interpolated between recorded years, with the
    /// data year: the year itself, or the nearest recorded year outside the recorded range.
    /// </summary>
    public async Task<(long volumeMmbtu, int dataYear)?> GetInterpolatedVolumeAsync(
        string commodityCode, int year, CancellationToken cancellationToken = default)
    {
        var volume = await GetSimCommodityVolumeAsync(commodityCode, year, cancellationToken);
        if (volume is null)
            return null;

        var years = _context.SimCommodityEraVolumes.AsNoTracking()
            .Where(v => v.CommodityType!.Code == commodityCode).Select(v => v.Year);
        var dataYear = Math.Clamp(year, await years.MinAsync(cancellationToken), await years.MaxAsync(cancellationToken));
        return (volume.Value.Carloads, dataYear);
    }

    /// <summary>
    /// The layout's monthly car ceiling: one car per industry spot per session, times the sessions
    /// it operates a month, with the tier that ceiling puts it in.
    /// </summary>
    public async Task<MonthlyThroughputCeiling> ComputeLayoutMonthlyThroughputAsync(
        Guid layoutId, CancellationToken ct = default)
    {
        var profile = await _context.Set<LayoutTrafficProfile>()
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(p => p.LayoutId == layoutId, ct);

        var monthlyCars = MonthlyCeilingCars(profile);
        var tier = monthlyCars switch
        {
            < 100 => NodeTier.Micro,
            < 1_000 => NodeTier.Local,
            < 10_000 => NodeTier.Regional,
            _ => NodeTier.Division,
        };
        return new MonthlyThroughputCeiling(
            layoutId, monthlyCars, profile?.IndustrySpotCount ?? 0, profile?.SessionsPerMonth ?? 0, tier);
    }

    /// <summary>Zero for a layout without a traffic profile.</summary>
    private static int MonthlyCeilingCars(LayoutTrafficProfile? profile) =>
        profile is null ? 0 : profile.IndustrySpotCount * profile.SessionsPerMonth;
}
