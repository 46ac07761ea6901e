/*
 * Resolves RSP commodity codes against the database context. Each public method first parses its
 * input with RspCommodityCode and returns null or an empty list when parsing fails or the code's
 * level doesn't fit. Otherwise it queries with the parsed code's canonical string form. Every read
 * uses AsNoTracking, so returned entities are not change-tracked. The class keeps no state beyond
 * the injected context.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Application.Services.RailCommand.Commodities;

/// <summary>
/// Lookup and roll-up arithmetic for the RSP commodity hierarchy.
///
/// <see cref="RollUpAsync"/> pre-filters in SQL with a plain string prefix match on
/// <c>RspCode</c>, followed by an in-memory dotted-prefix match — that avoids fighting
/// EF's translator over C#-level prefix helpers.
/// </summary>
public sealed class RspCommodityResolver : IRspCommodityResolver
{
    private readonly IApplicationDbContext _db;

    public RspCommodityResolver(IApplicationDbContext db)
    {
        // A null context fails at construction rather than on the first query.
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    public bool IsValidCode(string code) => RspCommodityCode.IsValid(code);

    /// <inheritdoc />
    public async Task<RspCommodityResolution?> ResolveAsync(
        string code, CancellationToken cancellationToken = default)
    {
        // An unparseable code yields null instead of throwing, and so does a parsed code without
        // both a category row and a leaf row.
        if (!RspCommodityCode.TryParse(code, out var parsed)) return null;

        var categoryCode = parsed.CategoryCode;
        var category = await _db.CommodityCategories
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.Code == categoryCode, cancellationToken);

        // For a code that isn't a leaf, leaf stays null, so the method returns null even when the
        // category row exists.
        FreightType? leaf = null;
        if (parsed.IsLeaf)
        {
            var canonical = parsed.ToString();
            // Sorting descending on OrganizationId != null puts rows that carry an organization
            // before rows that don't, so an organization-specific freight type wins over a shared
            // one with the same code.
            leaf = await _db.FreightTypes
                .AsNoTracking()
                .Where(f => f.RspCode == canonical)
                .OrderByDescending(f => f.OrganizationId != null)
                .FirstOrDefaultAsync(cancellationToken);
        }

        return category is null || leaf is null ? null : new RspCommodityResolution(parsed, category, leaf);
    }

    /// <inheritdoc />
    public Task<CommodityCategory?> GetCategoryAsync(
        string categoryCode, CancellationToken cancellationToken = default)
    {
        if (!RspCommodityCode.TryParse(categoryCode, out var parsed)) return Task.FromResult<CommodityCategory?>(null);
        // Only category-level codes are accepted, so passing a leaf code returns null rather than
        // its parent category.
        if (parsed.Level != RspCodeLevel.Category) return Task.FromResult<CommodityCategory?>(null);

        var code = parsed.CategoryCode;
        return _db.CommodityCategories
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.Code == code, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<FreightType>> RollUpAsync(
        string prefixCode, CancellationToken cancellationToken = default)
    {
        if (!RspCommodityCode.TryParse(prefixCode, out var prefix)) return Array.Empty<FreightType>();
        // The SQL StartsWith on the canonical string is only a coarse filter: it can also match
        // codes that merely share leading characters with the prefix.
        var sqlPrefix = prefix.ToString();

        var candidates = await _db.FreightTypes
            .AsNoTracking()
            .Where(f => f.RspCode != null && f.RspCode.StartsWith(sqlPrefix))
            .ToListAsync(cancellationToken);

        // Rows whose stored RspCode doesn't parse are dropped silently, and RollsUpUnder removes
        // string-prefix matches that aren't true descendants of the prefix.
        return candidates
            .Where(f => RspCommodityCode.TryParse(f.RspCode!, out var parsed) && parsed.RollsUpUnder(prefix))
            .ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<CommodityCrosswalk>> GetCrosswalksAsync(
        string rspCode, CancellationToken cancellationToken = default)
    {
        // Crosswalks exist only for leaf codes, so category-level or unparseable codes yield an
        // empty list without a query.
        if (!RspCommodityCode.TryParse(rspCode, out var parsed) || !parsed.IsLeaf)
            return Array.Empty<CommodityCrosswalk>();

        var canonical = parsed.ToString();
        return await _db.CommodityCrosswalks
            .AsNoTracking()
            .Where(x => x.RspCode == canonical)
            .ToListAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task<CommodityEraProfile?> GetEraProfileAsync(
        string rspCode, RailroadEra era, CancellationToken cancellationToken = default)
    {
        if (!RspCommodityCode.TryParse(rspCode, out var parsed) || !parsed.IsLeaf)
            return null;

        var canonical = parsed.ToString();
        // This returns the first profile matching both the canonical code and the era, or null
        // when no such row exists.
        return await _db.CommodityEraProfiles
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.RspCode == canonical && p.Era == era, cancellationToken);
    }
}
