/*
 * Enforces a per-organisation monthly cost cap that is stored as one usage row per organisation,
 * year and month. CanProceedAsync checks an estimated cost against the current month's row, and
 * RecordCostAsync adds the actual cost and saves it. Both first return early for the system
 * organization, because GetOrCreateAsync throws for that id. Otherwise both call GetOrCreateAsync,
 * which inserts the row with a cap of 50 the first time it is needed in a month.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Constants;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Services.Webb;

/// <summary>
/// Per-organisation monthly spending limit. The system organization is the system scope:
/// CanProceedAsync always allows it and RecordCostAsync skips it, so no usage row exists for it.
/// </summary>
public sealed class TenantWebbUsageGuard : ITenantWebbUsageGuard
{
    private readonly IApplicationDbContext _ctx;

    public TenantWebbUsageGuard(IApplicationDbContext ctx) { _ctx = ctx; }

    public async Task<TenantWebbUsage> GetOrCreateAsync(Guid organizationId, CancellationToken ct)
    {
        if (SystemEntityIds.IsSystemOrganization(organizationId))
            throw new InvalidOperationException("System content scope (the system organization) is unlimited and not tracked.");

        // The period comes from UTC time, so a new monthly row starts at the UTC month boundary,
        // not at local midnight.
        var now = DateTime.UtcNow;
        var usage = await _ctx.TenantWebbUsages
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(u => u.OrganizationId == organizationId
                && u.PeriodYear == now.Year && u.PeriodMonth == now.Month, ct);

        if (usage is null)
        {
            // Lazy create with the default cap.
            usage = TenantWebbUsage.Create(organizationId, now.Year, now.Month, monthlyCap: 50m);
            _ctx.TenantWebbUsages.Add(usage);
            await _ctx.SaveChangesAsync(ct);
        }

        return usage;
    }

    public async Task<bool> CanProceedAsync(Guid organizationId, decimal estimatedCost, CancellationToken ct)
    {
        if (SystemEntityIds.IsSystemOrganization(organizationId)) return true; // system content is unlimited
        var u = await GetOrCreateAsync(organizationId, ct);
        return !u.WouldExceedCap(estimatedCost);
    }

    public async Task RecordCostAsync(Guid organizationId, decimal cost, CancellationToken ct)
    {
        if (SystemEntityIds.IsSystemOrganization(organizationId)) return;
        var u = await GetOrCreateAsync(organizationId, ct);
        u.AddCost(cost);
        await _ctx.SaveChangesAsync(ct);
    }
}
