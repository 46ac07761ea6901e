/*
 * Maps a batch of car-type tokens to RSP commodity codes for one organization. The tokens are
 * cleaned and de-duplicated, and one query loads the crosswalk rows that are either shared or
 * owned by that organization. Each token is then tried against the crosswalk, then
 * CarTypeCommodityHeuristic.Resolve, and otherwise recorded as unresolved, so each distinct token
 * gets exactly one entry in a case-insensitive dictionary.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.Services.RailCommand.Commodities;

/// <summary>
/// <see cref="ICarTypeCommodityMapper"/>: an explicit
/// <see cref="NorraTia.Domain.Entities.RailCommand.CommodityCrosswalk"/>
/// hit wins, else the <see cref="CarTypeCommodityHeuristic"/> fallback; entries
/// neither tier resolves come back Unmapped (never a guessed commodity).
/// </summary>
public sealed class CarTypeCommodityMapper : ICarTypeCommodityMapper
{
    private readonly IApplicationDbContext _db;

    public CarTypeCommodityMapper(IApplicationDbContext db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <inheritdoc />
    public async Task<IReadOnlyDictionary<string, CarTypeCommodityMapping>> MapAsync(
        IEnumerable<string> carTypes,
        Guid organizationId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(carTypes);
        if (organizationId == Guid.Empty)
        {
            throw new ArgumentException("OrganizationId is required.", nameof(organizationId));
        }

        // Blank tokens are dropped and the rest are trimmed before de-duplication, so "BOX " and
        // "box" collapse into one entry spelled as the first occurrence. This list also feeds the
        // query's Contains filter.
        List<string> distinct = carTypes.Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var result = new Dictionary<string, CarTypeCommodityMapping>(StringComparer.OrdinalIgnoreCase);
        // Returning here skips the database call when the input is empty or entirely blank; the
        // caller gets an empty dictionary, not null.
        if (distinct.Count == 0)
        {
            return result;
        }

        // One DB round-trip: fetch the car-type crosswalk rows for every
        // requested type; grouping runs in memory. Tenant-own rows take
        // precedence over NULL (seeded) ones.
        Dictionary<string, string> rspByCarType = (await _db.CommodityCrosswalks.AsNoTracking()
                .Where(x => x.Scheme == CommodityCodeScheme.CarType
                            && x.DeletedAt == null
                            && (x.OrganizationId == null || x.OrganizationId == organizationId)
                            && distinct.Contains(x.ExternalCode))
                .ToListAsync(cancellationToken))
            .GroupBy(x => x.ExternalCode, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending(x => x.OrganizationId.HasValue).First().RspCode,
                StringComparer.OrdinalIgnoreCase);

        foreach (string carType in distinct)
        {
            // A crosswalk row with a blank RspCode does not count as a hit, so that token falls
            // through to the heuristic.
            if (rspByCarType.TryGetValue(carType, out string? crosswalkCode) && !string.IsNullOrWhiteSpace(crosswalkCode))
            {
                result[carType] = new CarTypeCommodityMapping(carType, crosswalkCode, CarTypeMappingSource.Crosswalk,
                    $"Car-type '{carType}' mapped to RSP commodity {crosswalkCode} via crosswalk.");
                continue;
            }

            string? heuristicCode = CarTypeCommodityHeuristic.Resolve(carType);
            if (!string.IsNullOrWhiteSpace(heuristicCode))
            {
                result[carType] = new CarTypeCommodityMapping(carType, heuristicCode, CarTypeMappingSource.Heuristic,
                    $"Car-type '{carType}' has no crosswalk entry; resolved to RSP commodity {heuristicCode} by heuristic (verify).");
                continue;
            }

            // Tokens neither tier resolves still get an entry with a null RspCode, so IsResolved
            // is false for them.
            result[carType] = new CarTypeCommodityMapping(carType, RspCode: null, CarTypeMappingSource.Unmapped,
                $"Car-type '{carType}' could not be mapped to an RSP commodity — flagged for #631 commodity curation.");
        }

        return result;
    }
}
