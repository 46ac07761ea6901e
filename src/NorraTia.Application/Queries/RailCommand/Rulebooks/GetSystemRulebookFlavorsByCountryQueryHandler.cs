using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Constants;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Rulebooks;

public sealed class GetSystemRulebookFlavorsByCountryQueryHandler
    : IQueryHandler<GetSystemRulebookFlavorsByCountryQuery, IReadOnlyList<SystemRulebookFlavorDto>>
{
    private readonly IApplicationDbContext _context;

    public GetSystemRulebookFlavorsByCountryQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Per-country default flavor used to compute <see cref="SystemRulebookFlavorDto.IsDefault"/>.
    /// USA defaults to Western, GBR defaults to Network.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> DefaultFlavorByCountry =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["USA"] = "Western",
            ["GBR"] = "Network",
        };

    public async Task<IReadOnlyList<SystemRulebookFlavorDto>> HandleAsync(
        GetSystemRulebookFlavorsByCountryQuery query,
        CancellationToken cancellationToken = default)
    {
        // Uppercased only for the default-flavor lookup. The match against parsed countries is
        // case-insensitive anyway.
        var target = query.CountryIso.ToUpperInvariant();

        // Pull Active system rulebooks with the fields the flavor rows need.
        var rulebooks = await _context.SystemRulebooks
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(rb => rb.DeletedAt == null)
            .Where(rb => rb.OrganizationId == SystemEntityIds.SystemOrganization)
            .Where(rb => rb.Status == SystemRulebookStatus.Published)
            .Where(rb => rb.Citation != null)
            .Select(rb => new RulebookProjection
            {
                Id = rb.Id,
                AspectParadigm = rb.AspectParadigm,
                EffectiveFrom = rb.EffectiveFrom,
                EffectiveTo = rb.EffectiveTo,
                Citation = rb.Citation!,
            })
            .ToListAsync(cancellationToken);

        // Side-project the country/flavor parse in memory after the DB read. Parsing inside
        // the EF LINQ chain would force the translator to reject it.
        var parsed = new List<(RulebookProjection Rulebook, string Flavor)>();
        // Rows that fail to parse, and overlay citations, are dropped. The result holds only
        // country variants for the target country.
        foreach (var rulebook in rulebooks)
        {
            if (RulebookCitationParser.TryParseCountryVariant(rulebook.Citation, out var country, out var flavor)
                && string.Equals(country, target, StringComparison.OrdinalIgnoreCase))
            {
                parsed.Add((rulebook, flavor));
            }
        }

        // Compute rule count per rulebook in a second grouped query, then project.
        var rulebookIds = parsed.Select(x => x.Rulebook.Id).ToArray();
        // The Contains query is skipped when nothing matched, so there is no database round trip
        // for an empty list.
        var ruleCounts = rulebookIds.Length == 0
            ? new Dictionary<Guid, int>()
            : await _context.SystemRules
                .IgnoreQueryFilters()
                .AsNoTracking()
                .Where(p => p.DeletedAt == null)
                .Where(p => rulebookIds.Contains(p.SystemRulebookId))
                .GroupBy(p => p.SystemRulebookId)
                .Select(g => new { RulebookId = g.Key, Count = g.Count() })
                .ToDictionaryAsync(g => g.RulebookId, g => g.Count, cancellationToken);

        // A null default leaves IsDefault false on every row, which is the case for any country
        // not in the map.
        var defaultFlavor = DefaultFlavorByCountry.TryGetValue(target, out var d) ? d : null;

        // A rulebook with no live SystemRule rows has no entry in ruleCounts and reports 0.
        return parsed
            .Select(x => new SystemRulebookFlavorDto
            {
                SystemRulebookId = x.Rulebook.Id,
                Citation = x.Rulebook.Citation,
                Flavor = x.Flavor,
                AspectParadigm = x.Rulebook.AspectParadigm.ToString(),
                EffectiveFrom = x.Rulebook.EffectiveFrom,
                EffectiveTo = x.Rulebook.EffectiveTo,
                IsDefault = string.Equals(x.Flavor, defaultFlavor, StringComparison.OrdinalIgnoreCase),
                RuleCount = ruleCounts.TryGetValue(x.Rulebook.Id, out var c) ? c : 0,
            })
            // Sort: Default first, then alphabetical by flavor (ordinal), so the default
            // flavor always sits at the top of the dropdown.
            .OrderByDescending(d => d.IsDefault)
            .ThenBy(d => d.Flavor, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Holds only the columns the DTO needs, so the query does not load whole rulebook entities.
    /// </summary>
    private sealed class RulebookProjection
    {
        public Guid Id { get; init; }

        public AspectParadigm AspectParadigm { get; init; }

        public DateOnly EffectiveFrom { get; init; }

        public DateOnly? EffectiveTo { get; init; }

        public string Citation { get; init; } = string.Empty;
    }
}
