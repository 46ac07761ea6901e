/*
 * Maps a free-text museum name, with optional location, to a museum organization id, creating one
 * when nothing matches. Matching runs in tiers against non-deleted museums: case-insensitive exact
 * name, then normalized name among up to 50 rows containing the first word, then containment plus
 * same city. With no match it builds a unique slug and creates the museum under the system user.
 * Any exception is logged and turned into null, so callers carry on unlinked.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Constants;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

public class MuseumLinkResolver : IMuseumLinkResolver
{
    private const int MaxSlugLength = 100;
    private const int MaxSlugUniquenessAttempts = 50;
    private const int MaxNameMatchCandidates = 50;

    private readonly IDbContextFactory<TenantDbContext> _contextFactory;
    private readonly IMuseumService _museumService;
    private readonly ILogger<MuseumLinkResolver> _logger;

    public MuseumLinkResolver(
        IDbContextFactory<TenantDbContext> contextFactory,
        IMuseumService museumService,
        ILogger<MuseumLinkResolver> logger)
    {
        _contextFactory = contextFactory;
        _museumService = museumService;
        _logger = logger;
    }

    public async Task<Guid?> ResolveOrCreateMuseumAsync(
        string museumName,
        string? city,
        string? state,
        string country,
        CancellationToken ct = default)
    {
        // Blank or whitespace-only names return null before any database work.
        if (string.IsNullOrWhiteSpace(museumName))
        {
            return null;
        }

        try
        {
            var trimmedName = museumName.Trim();

            // Matching uses the normalized form, e.g. "  City  Art Museum (closed)" becomes "City
            // Art Museum", while a created record keeps trimmedName with its label.
            var normalizedName = NormalizeName(museumName);
            var normalizedLower = normalizedName.ToLowerInvariant();

            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // IgnoreQueryFilters drops the context's global query filters, so soft deletion and
            // organization type are checked explicitly here.
            var organizations = context.Organizations
                .IgnoreQueryFilters()
                .Where(o => o.Type == OrganizationType.Museum && o.DeletedAt == null);

            // Stored names are lowercased but not normalized, so a stored "City Art Museum
            // (closed)" does not match here; the candidate tier below covers it.
            var exactId = await organizations
                .Where(o => o.Name.ToLower() == normalizedLower)
                .Select(o => (Guid?)o.Id)
                .FirstOrDefaultAsync(ct);

            if (exactId.HasValue)
            {
                return exactId;
            }

            // The first word is a coarse database prefilter, e.g. "city art museum" fetches names
            // containing "city".
            var firstToken = normalizedLower
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault();

            if (!string.IsNullOrEmpty(firstToken))
            {
                // Only the first 50 rows the database returns are examined in memory, with no
                // ordering applied.
                var candidates = await organizations
                    .Where(o => o.Name.ToLower().Contains(firstToken))
                    .Select(o => new { o.Id, o.Name, o.City })
                    .Take(MaxNameMatchCandidates)
                    .ToListAsync(ct);

                var nameMatch = candidates
                    .FirstOrDefault(c => NormalizeName(c.Name).Equals(normalizedName, StringComparison.OrdinalIgnoreCase));
                if (nameMatch is not null)
                {
                    return nameMatch.Id;
                }

                // City tier: the raw stored name must contain the normalized input and the city
                // must match, e.g. "Art Museum" in "Springfield" matches "Art Museum of
                // Springfield" located in "Springfield".
                if (!string.IsNullOrWhiteSpace(city))
                {
                    var cityMatch = candidates
                        .FirstOrDefault(c =>
                            c.Name.Contains(normalizedName, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(c.City, city.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (cityMatch is not null)
                    {
                        return cityMatch.Id;
                    }
                }
            }

            // No match: auto-create a new museum-type organization so the
            // research still gets linked to a real org record.
            var slug = await GenerateUniqueSlugAsync(normalizedName, city);
            // City and country fall back to empty strings; state appears only in the failure log.
            var created = await _museumService.CreateMuseumAsync(
                name: trimmedName,
                slug: slug,
                creatorId: SystemEntityIds.SystemUser,
                city: city ?? string.Empty,
                country: country ?? string.Empty,
                description: "Auto-created from prototype research"
            );

            _logger.LogInformation(
                "Auto-created museum organization {MuseumId} ({Name}) from prototype research",
                created.Id, trimmedName);

            return created.Id;
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, is swallowed here.
            _logger.LogWarning(ex,
                "Failed to resolve or create museum organization for '{MuseumName}' ({City}, {State}, {Country}); proceeding without a link",
                museumName, city, state, country);
            return null;
        }
    }

    private static readonly Regex WhitespaceRun = new(@"\s+", RegexOptions.Compiled);
    /// <summary>
    /// Removes only the last parenthesized group with no nested parentheses, plus surrounding
    /// whitespace: "A (b) (c)" becomes "A (b)".
    /// </summary>
    private static readonly Regex TrailingParenthetical = new(@"\s*\([^()]*\)\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Any character outside lowercase a-z and 0-9 becomes a hyphen, so "Café Nord" slugifies to
    /// "caf-nord".
    /// </summary>
    private static readonly Regex NonSlugRun = new(@"[^a-z0-9]+", RegexOptions.Compiled);

    // Collapse internal whitespace, trim, and strip a single trailing parenthetical.
    private static string NormalizeName(string name)
    {
        var trimmed = name.Trim();
        var withoutLabel = TrailingParenthetical.Replace(trimmed, string.Empty);
        return WhitespaceRun.Replace(withoutLabel, " ").Trim();
    }

    // Lowercase, replace non-alphanumeric runs with '-', and collapse/trim the result.
    private static string Slugify(string value)
    {
        var lowered = value.Trim().ToLowerInvariant();
        return NonSlugRun.Replace(lowered, "-").Trim('-');
    }

    // Truncate without leaving a trailing hyphen.
    private static string Truncate(string value, int maxLength)
    {
        if (maxLength <= 0)
        {
            return string.Empty;
        }

        if (value.Length > maxLength)
        {
            // Trimming hyphens after the cut can leave fewer than maxLength characters, but never
            // a trailing '-'.
            return value[..maxLength].Trim('-');
        }

        return value;
    }

    private async Task<string> GenerateUniqueSlugAsync(string name, string? city)
    {
        // Name and city are joined, e.g. "City Art Museum" and "St. Paul" give
        // "city-art-museum-st-paul"; if both slugify to empty, "museum" is used.
        var baseSlug = Slugify(name);

        if (!string.IsNullOrWhiteSpace(city))
        {
            var citySlug = Slugify(city);
            if (!string.IsNullOrEmpty(citySlug))
            {
                baseSlug = string.IsNullOrEmpty(baseSlug)
                    ? citySlug
                    : $"{baseSlug}-{citySlug}";
            }
        }

        if (string.IsNullOrEmpty(baseSlug))
        {
            baseSlug = "museum";
        }

        baseSlug = Truncate(baseSlug, MaxSlugLength);

        var candidate = baseSlug;
        // The loop makes 50 lookups: the base slug, then base-2 through base-50, each truncated so
        // the suffix still fits within 100 characters.
        var attempt = 2;
        while (attempt <= MaxSlugUniquenessAttempts + 1)
        {
            var existing = await _museumService.GetMuseumBySlugAsync(candidate);
            if (existing is null)
            {
                return candidate;
            }

            var suffix = $"-{attempt}";
            candidate = Truncate(baseSlug, MaxSlugLength - suffix.Length) + suffix;
            attempt++;
        }

        // The fallback suffix is a hyphen plus the first 8 hex digits of a new GUID, returned
        // without a lookup.
        var guidSuffix = $"-{Guid.NewGuid():N}".Substring(0, 9);
        return Truncate(baseSlug, MaxSlugLength - guidSuffix.Length) + guidSuffix;
    }
}
