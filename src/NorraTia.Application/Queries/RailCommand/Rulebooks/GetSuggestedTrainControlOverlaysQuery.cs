using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Constants;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Rulebooks;

/// <summary>
/// Returns train-control overlay codes (ETCS, PTC, ATP, ATC…) parsed from active
/// system-rulebook citations, with the given country's default — and any version
/// in effect on an operational date — flagged first.
/// </summary>
public sealed class GetSuggestedTrainControlOverlaysQuery : IQuery<IReadOnlyList<SuggestedOverlayDto>>
{
    public required string CountryIso { get; init; }

    /// <summary>The operation date, used to recommend the overlay in effect then.</summary>
    public required DateOnly OperationalDate { get; init; }
}

public sealed record SuggestedOverlayDto
{
    /// <summary>The overlay's system-rulebook id.</summary>
    public required Guid SystemRulebookId { get; init; }

    /// <summary>Full citation, e.g. "DB Netz RIL 408.0023-2021 (ETCS)".</summary>
    public required string Citation { get; init; }

    /// <summary>Bare overlay code, e.g. "ETCS", "PTC", "ATP", "ATC", "ATC-ATSP".</summary>
    public required string OverlayType { get; init; }

    /// <summary>True for the country's default overlay.</summary>
    public bool IsDefault { get; init; }

    /// <summary>True for the version in effect on the operational date.</summary>
    public bool IsRecommended { get; init; }

    public string? CountryApplicability { get; init; }
}

public sealed class GetSuggestedTrainControlOverlaysQueryHandler(
    IApplicationDbContext context)
    : IQueryHandler<GetSuggestedTrainControlOverlaysQuery, IReadOnlyList<SuggestedOverlayDto>>
{
    /// <summary>
    /// Default overlay per country, with the date each took effect.
    /// The latest one in effect on the operational date applies.
    /// </summary>
    private static readonly IReadOnlyList<DefaultOverlayRule> DefaultOverlayRules =
    [
        new("USA", new DateOnly(2008, 10, 16), "PTC"),
        new("DEU", new DateOnly(1989, 1, 1),  "ETCS"),
        new("FRA", new DateOnly(1989, 1, 1),  "ETCS"),
        new("ITA", new DateOnly(1989, 1, 1),  "ETCS"),
        new("ESP", new DateOnly(1989, 1, 1),  "ETCS"),
        new("NLD", new DateOnly(1989, 1, 1),  "ETCS"),
        new("CHE", new DateOnly(1989, 1, 1),  "ETCS"),
        new("AUT", new DateOnly(1989, 1, 1),  "ETCS"),
        new("NOR", new DateOnly(1989, 1, 1),  "ETCS"),
        new("SWE", new DateOnly(1989, 1, 1),  "ETCS"),
        new("POL", new DateOnly(1989, 1, 1),  "ETCS"),
        new("GBR", new DateOnly(1989, 1, 1),  "ETCS"),
        new("IND", new DateOnly(2020, 3, 5),  "KAVACH"),
        new("JPN", new DateOnly(1964, 10, 1), "ATC-ATSP"),
        new("AUS", new DateOnly(2007, 1, 1),  "ATP-AU"),
        new("CHN", new DateOnly(2003, 1, 1),  "CTCS")
    ];

    private sealed record DefaultOverlayRule(string CountryIso, DateOnly EffectiveFrom, string OverlayType);

    public async Task<IReadOnlyList<SuggestedOverlayDto>> HandleAsync(
        GetSuggestedTrainControlOverlaysQuery query,
        CancellationToken cancellationToken = default)
    {
        // An empty or whitespace country yields an empty list without touching the database.
        if (string.IsNullOrWhiteSpace(query.CountryIso))
            return Array.Empty<SuggestedOverlayDto>();

        // Normalised to upper case so lookups ignore the caller's casing and surrounding spaces.
        var requestedIso = query.CountryIso.Trim().ToUpperInvariant();
        var asOf = query.OperationalDate;

        // Loads every active, non-deleted rulebook owned by the system organization. Query filters
        // are bypassed so those shared rows are not excluded, and country is not filtered here, so
        // every country's overlays are returned.
        var rulebooks = await context.SystemRulebooks
            .AsNoTracking()
            .IgnoreQueryFilters()
            .Where(r => r.DeletedAt == null
                     && r.OrganizationId == SystemEntityIds.SystemOrganization
                     && r.Status == SystemRulebookStatus.Published)
            .Select(r => new
            {
                r.Id,
                r.Citation,
                r.Jurisdiction,
                r.EffectiveFrom,
                r.EffectiveTo,
            })
            .ToListAsync(cancellationToken);

        // Picks the entry with the latest start on or before the operation date. No match, for an
        // unlisted country or an earlier date, leaves it null and nothing is flagged default.
        var defaultRule = DefaultOverlayRules
            .Where(r => string.Equals(r.CountryIso, requestedIso, StringComparison.OrdinalIgnoreCase))
            .Where(r => asOf >= r.EffectiveFrom)
            .OrderByDescending(r => r.EffectiveFrom)
            .FirstOrDefault();

        var results = new List<SuggestedOverlayDto>();

        foreach (var rb in rulebooks)
        {
            // Citations with no recognisable overlay code are dropped rather than returned with an
            // empty type.
            if (!RulebookCitationParser.TryParseOverlay(rb.Citation, out var overlayType))
                continue;

            // Overlay codes are compared case-insensitively, so "etcs" in a citation still matches
            // the "ETCS" rule.
            var isDefault = defaultRule != null
                && string.Equals(overlayType, defaultRule.OverlayType, StringComparison.OrdinalIgnoreCase);

            // Both bounds are inclusive and a missing end date means open-ended. For example, a
            // rulebook running to 2021-12-31 is still recommended on that date.
            var isRecommended = asOf >= rb.EffectiveFrom
                && (!rb.EffectiveTo.HasValue || asOf <= rb.EffectiveTo.Value);

            results.Add(new SuggestedOverlayDto
            {
                SystemRulebookId = rb.Id,
                Citation = rb.Citation,
                OverlayType = overlayType!,
                IsDefault = isDefault,
                IsRecommended = isRecommended,
                CountryApplicability = string.IsNullOrWhiteSpace(rb.Jurisdiction) ? null : rb.Jurisdiction
            });
        }

        // Default entries come first, then recommended ones, then the rest by overlay code in
        // ordinal order, which keeps the order stable across cultures.
        return results
            .OrderByDescending(d => d.IsDefault)
            .ThenByDescending(d => d.IsRecommended)
            .ThenBy(d => d.OverlayType, StringComparer.Ordinal)
            .ToList();
    }
}
