using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Services;
using NorraTia.Domain.Entities.Roles;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Every method opens its own short-lived context from the factory and disposes it before
/// returning, so no context is shared across calls or threads.
/// </summary>
public class RoleService : IRoleService
{
    private readonly IDbContextFactory<TenantDbContext> _contextFactory;
    private readonly ITenantService _tenantService;

    public RoleService(
        IDbContextFactory<TenantDbContext> contextFactory,
        ITenantService tenantService)
    {
        _contextFactory = contextFactory;
        _tenantService = tenantService;
    }

    /// <summary>
    /// Returns active roles visible to the current tenant: system rows
    /// (<see cref="Role.OrganizationId"/> IS NULL) plus any custom roles owned by
    /// the current tenant. Rows are sorted by Category then DisplayOrder then
    /// DisplayName.
    ///
    /// Optional filters:
    ///   - category: when set, only rows of that <see cref="RoleCategory"/>.
    ///   - eraFilter: when set, only rows whose EraApplicability list contains
    ///     the requested era (exact match, trim-insensitive) or "All".
    /// </summary>
    public async Task<IReadOnlyList<Role>> GetAllActiveAsync(
        RoleCategory? category = null,
        string? eraFilter = null,
        CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        return await GetAllActiveCoreAsync(context, category, eraFilter, ct);
    }

    /// <summary>
    /// Looks up an active role by Role Code. Tenant custom wins over system.
    /// Comparison is case-insensitive after trimming. Returns null when no
    /// matching active row exists.
    /// </summary>
    public async Task<Role?> GetByCodeAsync(string code, CancellationToken ct = default)
    {
        // Blank codes return null without touching the database.
        if (string.IsNullOrWhiteSpace(code)) return null;

        // Codes are compared in the database as trimmed upper-case strings, so stored codes must
        // be upper-case for a match; CreateCustomAsync stores them that way.
        var normalized = code.Trim().ToUpperInvariant();
        var tenantId = _tenantService.CurrentTenantId;

        await using var context = await _contextFactory.CreateDbContextAsync(ct);

        // With no current tenant, only system rows can match; the tenant query is skipped
        // altogether.
        if (tenantId.HasValue)
        {
            // The tenant row is queried first so that its code shadows a system row with the same
            // code.
            var custom = await context.OpsRoles
                .AsNoTracking()
                .Where(r => r.Code == normalized
                            && r.OrganizationId == tenantId.Value
                            && r.IsActive)
                .FirstOrDefaultAsync(ct);
            if (custom is not null) return custom;
        }

        return await context.OpsRoles
            .AsNoTracking()
            .Where(r => r.Code == normalized
                        && r.OrganizationId == null
                        && r.IsActive)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Creates a tenant-owned custom role. Throws InvalidOperationException when
    /// a custom role with the same code already exists in the current tenant.
    /// </summary>
    public async Task<Role> CreateCustomAsync(
        string code,
        string displayName,
        RoleCategory category,
        string? description = null,
        CancellationToken ct = default)
    {
        // The tenant is read with GetCurrentTenantId, not CurrentTenantId as the lookups do; a
        // Guid.Empty result is rejected just below.
        var tenantId = _tenantService.GetCurrentTenantId();

        if (tenantId == Guid.Empty)
            throw new InvalidOperationException(
                "A non-empty tenant context is required to create a custom role.");

        // A null code becomes empty and fails the length check, so null and whitespace both throw
        // ArgumentException.
        var normalized = (code ?? string.Empty).Trim().ToUpperInvariant();
        if (normalized.Length == 0)
            throw new ArgumentException("Role code is required.", nameof(code));

        await using var context = await _contextFactory.CreateDbContextAsync(ct);

        // Inactive rows count here too, so an inactive custom role still blocks its code. System
        // rows do not, so a tenant may reuse a system code and override it.
        var duplicate = await context.OpsRoles
            .AsNoTracking()
            .AnyAsync(r => r.Code == normalized && r.OrganizationId == tenantId, ct);
        if (duplicate)
            throw new InvalidOperationException(
                $"A custom role with code '{normalized}' already exists for the current tenant.");

        var role = Role.Create(
            code: normalized,
            displayName: displayName,
            category: category,
            organizationId: tenantId,
            description: description);

        context.OpsRoles.Add(role);
        // The duplicate check and this insert run as separate round trips, so two concurrent
        // creates with the same code can both pass the check.
        await context.SaveChangesAsync(ct);

        return role;
    }

    // ------------------------------------------------------------------
    // Internals
    // ------------------------------------------------------------------

    internal async Task<IReadOnlyList<Role>> GetAllActiveCoreAsync(
        TenantDbContext context,
        RoleCategory? category,
        string? eraFilter,
        CancellationToken ct)
    {
        // When this is null, the filter below matches only system rows.
        var tenantId = _tenantService.CurrentTenantId;

        // Visible rows: system (OrganizationId == null) OR custom (== tenantId).
        // Code collisions between system and tenant rows are resolved in memory;
        // the role table is tiny so this is fine.
        IQueryable<Role> query = context.OpsRoles
            .AsNoTracking()
            .Where(r => r.IsActive);

        // The HasValue guard is evaluated inside the query, so a null tenant simply drops the
        // custom-row branch.
        query = query.Where(r => r.OrganizationId == null || (tenantId.HasValue && r.OrganizationId == tenantId.Value));

        if (category.HasValue)
            query = query.Where(r => r.Category == category.Value);

        // Filtering by category happens in the database, before the merge. A tenant row can
        // therefore only override a system row of the same category in this result.
        var rows = await query.ToListAsync(ct);

        // Merge: same Code in both system and tenant → tenant wins.
        var merged = new Dictionary<string, Role>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in rows)
        {
            // Codes are keyed with OrdinalIgnoreCase, so codes differing only in case merge into
            // one entry.
            if (!merged.TryGetValue(r.Code, out var existing))
            {
                merged[r.Code] = r;
                continue;
            }

            // If existing is system and incoming is tenant-custom, prefer the custom one.
            if (existing.OrganizationId is null && r.OrganizationId is not null)
            {
                // Tenant-over-system is decided row by row, so it holds whatever order the
                // database returns. Between two rows of the same kind, the first one seen is kept.
                merged[r.Code] = r;
            }
            // Otherwise keep existing.
        }

        IEnumerable<Role> filtered = merged.Values;

        // The era filter runs after the merge. A tenant override that lacks the era therefore
        // hides the system role rather than falling back to it.
        if (!string.IsNullOrWhiteSpace(eraFilter))
        {
            var era = eraFilter.Trim();
            filtered = filtered.Where(r => EraMatches(r.EraApplicability, era));
        }

        // The final sort makes the output order independent of database and dictionary order.
        return filtered
            .OrderBy(r => r.Category)
            .ThenBy(r => r.DisplayOrder)
            .ThenBy(r => r.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// EraApplicability is stored as either:
    ///   - "All"                       (every row applies in every era)
    ///   - "1980,1990,2000,2010,2020"  (comma-separated era tags)
    /// Match is exact after trim. A row matches when it equals the requested
    /// era OR equals "All".
    /// </summary>
    private static bool EraMatches(string applicability, string requested)
    {
        // A row with null or blank applicability matches no era.
        if (string.IsNullOrWhiteSpace(applicability)) return false;

        if (string.Equals(applicability.Trim(), "All", StringComparison.OrdinalIgnoreCase))
            return true;

        // Example: applicability "1980, 1990,,2000" yields the tokens 1980, 1990 and 2000; a
        // request for "1990" matches, and "199" does not.
        foreach (var t in applicability.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // "All" also counts when it appears as one entry of a list, not only when it is the
            // whole value.
            if (string.Equals(t, "All", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(t, requested, StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }
}
