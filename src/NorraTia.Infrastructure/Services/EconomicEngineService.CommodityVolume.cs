/*
 * Looks up a commodity's simulated tons and carloads for a year from its per-year timeline,
 * returning an exact match, clamping to the first or last year outside the range, or interpolating
 * linearly between the nearest earlier and later years.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services;

public partial class EconomicEngineService : IEconomicEngineService, IDemandTranslationService, IShipmentRoutingService, IDemandEngine
{
    private async Task<(long TonsOriginated, int Carloads)?> GetSimCommodityVolumeAsync( string commodityCode, int year, CancellationToken cancellationToken )
    {
        // Sorting by year lets index 0 and ^1 serve as the earliest and latest entries.
        var timeline = await _context.SimCommodityEraVolumes.AsNoTracking().Where(v => v.CommodityType!.Code == commodityCode).OrderBy(v => v.Year).Select(v => new { v.Year, v.TonsOriginated, v.Carloads }).ToListAsync( cancellationToken );
        // Null means the commodity code has no timeline rows.
        if ( timeline.Count == 0 ) return null;
        var exact = timeline.FirstOrDefault(x => x.Year == year); if ( exact != null ) return (exact.TonsOriginated, exact.Carloads);
        if ( year <= timeline[0].Year ) return (timeline[0].TonsOriginated, timeline[0].Carloads);
        if ( year >= timeline[^1].Year ) return (timeline[^1].TonsOriginated, timeline[^1].Carloads);
        var lower = timeline.Last(x => x.Year < year); var upper = timeline.First(x => x.Year > year);
        if ( lower.Year == upper.Year ) return (lower.TonsOriginated, lower.Carloads);
        // Example: neighbours 1950 (100 tons) and 1960 (200 tons) with year 1955 give ratio 0.5
        // and 150 tons.
        var ratio = (double)(year - lower.Year) / (upper.Year - lower.Year);
        // The casts truncate toward zero, dropping any fractional tons or carloads.
        var interpolatedTons = (long)(lower.TonsOriginated + ratio * (upper.TonsOriginated - lower.TonsOriginated));
        var interpolatedLoads = (int)(lower.Carloads + ratio * (upper.Carloads - lower.Carloads));
        return (interpolatedTons, interpolatedLoads);
    }
}
