/*
 * Lists the yard's classification work for one layout of the current tenant. It reads the tenant's
 * non-deleted Staged or Loaded cars with their waybill data, groups them by commodity into named
 * blocks, and gives each block a car count, a loaded count, a hazmat flag and a priority. The
 * result is a sorted list.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Yardmaster;

/// <summary>
/// Returns cars in Staged or Loaded status grouped by commodity (classification block) for Yardmaster.
/// Yardmaster classifies loads into blocks and plans outbound pulls.
/// </summary>
public class GetYardClassificationWorkQueryHandler
    : IQueryHandler<GetYardClassificationWorkQuery, Result<IReadOnlyList<YardClassificationCutDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetYardClassificationWorkQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<IReadOnlyList<YardClassificationCutDto>>> HandleAsync(
        GetYardClassificationWorkQuery query,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // An unresolved tenant gives a successful empty list rather than a failure.
        if (organizationId == Guid.Empty)
            return Result<IReadOnlyList<YardClassificationCutDto>>.Success(Array.Empty<YardClassificationCutDto>());

        // Staged and Loaded cars
        var carsInYard = await _context.CarCards
            .AsNoTracking()
            .Where(c =>
                c.OrganizationId == organizationId &&
                c.LayoutId == query.LayoutId &&
                c.DeletedAt == null &&
                (c.Status == CarCardStatus.Staged || c.Status == CarCardStatus.Loaded))
            .Select(c => new
            {
                Commodity  = c.CurrentWaybill != null ? c.CurrentWaybill.Commodity : null,
                IsHazmat   = c.CurrentWaybill != null && c.CurrentWaybill.IsHazmat,
                IsBadOrder = c.Status == CarCardStatus.BadOrder,
                HasWaybill = c.CurrentWaybill != null
            })
            .ToListAsync(cancellationToken);

        // Cars without a waybill project a null commodity and a false hazmat flag; with no cars at
        // all, grouping is skipped.
        if (carsInYard.Count == 0)
            return Result<IReadOnlyList<YardClassificationCutDto>>.Success(Array.Empty<YardClassificationCutDto>());

        // Group by commodity — each group is a natural classification block target
        var cuts = carsInYard
            .GroupBy(c => string.IsNullOrWhiteSpace(c.Commodity) ? "Unbilled — hold" : $"Block: {c.Commodity}")
            .Select(g =>
            {
                bool hasHazmat = g.Any(c => c.IsHazmat);
                // A commodity is non-blank only when a waybill exists, so this equals the group
                // size for Block groups and is zero for the Unbilled group.
                int loadedCount = g.Count(c => c.HasWaybill && !string.IsNullOrWhiteSpace(c.Commodity));

                // Hazmat outranks billing, so an Unbilled group holding a hazmat car is still Hot;
                // for example, Coal, Coal, blank and hazmat Acid give Block: Acid (Hot, 1), Block:
                // Coal (Normal, 2) and Unbilled — hold (Low, 1).
                string priority = hasHazmat ? "Hot"
                                : g.Key.StartsWith("Unbilled", StringComparison.Ordinal) ? "Low"
                                : "Normal";

                return new YardClassificationCutDto
                {
                    BlockName = g.Key,
                    CarCount = g.Count(),
                    LoadedCount = loadedCount,
                    Priority = priority,
                    HasHazmat = hasHazmat
                };
            })
            .OrderByDescending(c => c.Priority == "Hot")
            .ThenByDescending(c => c.CarCount)
            .ToList();

        // Hot blocks sort first, then larger CarCount; Low and Normal are not ranked against each
        // other, so the example sorts Acid, Coal, Unbilled.
        return Result<IReadOnlyList<YardClassificationCutDto>>.Success(cuts);
    }
}
