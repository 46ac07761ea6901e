/*
 * Lists the countries that have published system rulebooks, with a rulebook count for each.
 * HandleAsync reads the citation of every non-deleted, published rulebook owned by the system
 * organization, with query filters bypassed. It parses each citation in memory through
 * RulebookCitationParser.TryParseCountryVariant and tallies the results by ISO code. It then maps
 * each code to a name from CountryDisplayNames and sorts by that name. Citations for overlays or
 * unknown codes are dropped.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Constants;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Rulebooks;

public sealed class GetSystemRulebookCountriesQueryHandler
    : IQueryHandler<GetSystemRulebookCountriesQuery, IReadOnlyList<SystemRulebookCountryDto>>
{
    private readonly IApplicationDbContext _context;

    public GetSystemRulebookCountriesQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Yields an empty list when no citation parses to a known country.
    /// </summary>
    public async Task<IReadOnlyList<SystemRulebookCountryDto>> HandleAsync(
        GetSystemRulebookCountriesQuery query,
        CancellationToken cancellationToken = default)
    {
        // Pull the citation set of Active system rulebooks. Parsing happens in memory, not
        // in SQL, because EF can't translate the prefix/segment logic into a single query
        // reliably.
        var citations = await _context.SystemRulebooks
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(r => r.DeletedAt == null)
            .Where(r => r.OrganizationId == SystemEntityIds.SystemOrganization)
            .Where(r => r.Status == SystemRulebookStatus.Published)
            .Select(r => r.Citation!)
            .ToListAsync(cancellationToken);

        // Group by country ISO, count variants. Seeded citations carry ISO 3166-1 alpha-3
        // in uppercase, but the parser uppercases defensively.
        var grouped = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var citation in citations)
        {
            // The flavor is discarded, so each matching citation adds one to its country;
            // "RSP-RC-OR-USA-Western v1.0" and "RSP-RC-OR-USA-Eastern v1.0" give USA a count of 2.
            if (RulebookCitationParser.TryParseCountryVariant(citation, out var iso, out _))
            {
                // Starts a country at 1 on first sight and increments it on every later match.
                grouped[iso] = grouped.TryGetValue(iso, out var existing) ? existing + 1 : 1;
            }
        }

        // Resolve display names via the static lookup; fall back to the ISO code.
        return grouped
            .Select(kvp => new SystemRulebookCountryDto
            {
                CountryIso = kvp.Key,
                CountryName = CountryDisplayNames.TryGetValue(kvp.Key, out var name)
                    ? name
                    : kvp.Key,
                VariantCount = kvp.Value,
            })
            .OrderBy(d => d.CountryName, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Keys mirror the parser's KnownCountries; a code accepted there but absent here is shown
    /// under its raw ISO code. Names sort ordinally, so "South Africa" precedes "South Korea".
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> CountryDisplayNames =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["USA"] = "United States",
            ["CAN"] = "Canada",
            ["MEX"] = "Mexico",
            ["GBR"] = "United Kingdom",
            ["DEU"] = "Germany",
            ["FRA"] = "France",
            ["ITA"] = "Italy",
            ["ESP"] = "Spain",
            ["NLD"] = "Netherlands",
            ["CHE"] = "Switzerland",
            ["AUT"] = "Austria",
            ["NOR"] = "Norway",
            ["SWE"] = "Sweden",
            ["POL"] = "Poland",
            ["JPN"] = "Japan",
            ["CHN"] = "China",
            ["IND"] = "India",
            ["AUS"] = "Australia",
            ["BRA"] = "Brazil",
            ["RUS"] = "Russia",
            ["ZAF"] = "South Africa",
            ["KOR"] = "South Korea",
        };
}
