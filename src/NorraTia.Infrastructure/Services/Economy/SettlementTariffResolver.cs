/*
 * Reads settlement tariffs that are active, not deleted, of the requested era, and either
 * platform-wide or owned by the given tenant. ResolveAsync loads every candidate for a category
 * and ranks them in memory. ActiveCategoriesAsync lists the categories that have a generic row.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services.Economy;

/// <summary>
/// Active settlement tariffs of an era: a tenant's own row wins over the platform row (no
/// organization), and a car-type row over the generic one.
/// </summary>
public class SettlementTariffResolver : ISettlementTariffResolver
{
    private readonly IApplicationDbContext _context;

    public SettlementTariffResolver(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<SettlementTariff?> ResolveAsync(
        string eraCode, SettlementCategory category, string? carType, Guid? tenantId, CancellationToken ct = default)
    {
        var rows = await Visible(eraCode, tenantId)
            .Where(t => t.Category == category && (t.CarType == null || t.CarType == carType))
            .ToListAsync(ct);
        // Ownership ranks before car type: a tenant's generic row beats a platform row for the
        // exact car type.
        return rows
            .OrderByDescending(t => t.OrganizationId != null)
            .ThenByDescending(t => t.CarType != null)
            .FirstOrDefault();
    }

    /// <summary>
    /// A category that has only car-type rows is not listed.
    /// </summary>
    public async Task<IReadOnlyList<SettlementCategory>> ActiveCategoriesAsync(
        string eraCode, Guid? tenantId, CancellationToken ct = default) =>
        await Visible(eraCode, tenantId)
            .Where(t => t.CarType == null)
            .Select(t => t.Category)
            .Distinct()
            .ToListAsync(ct);

    /// <summary>
    /// The context's query filters are switched off and the deletion and ownership conditions are
    /// written out here. A null tenantId leaves only platform rows.
    /// </summary>
    private IQueryable<SettlementTariff> Visible(string eraCode, Guid? tenantId) =>
        _context.SettlementTariffs
            .IgnoreQueryFilters()
            .Where(t => t.DeletedAt == null && t.IsActive && t.Era == eraCode
                     && (t.OrganizationId == null || t.OrganizationId == tenantId));
}
