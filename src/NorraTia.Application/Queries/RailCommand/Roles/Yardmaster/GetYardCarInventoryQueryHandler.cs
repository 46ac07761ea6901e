/*
 * Builds the yard car inventory for one layout in the current tenant. It filters car cards in the
 * database and projects the needed columns along with waybill flags. Each row is then shaped into
 * a display item in memory. Rows are ordered by location description, then by reporting marks.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Yardmaster;

public class GetYardCarInventoryQueryHandler : IQueryHandler<GetYardCarInventoryQuery, Result<IReadOnlyList<YardCarInventoryItemDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetYardCarInventoryQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<IReadOnlyList<YardCarInventoryItemDto>>> HandleAsync(GetYardCarInventoryQuery query, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // When no tenant is resolved, this returns an empty successful list instead of an error,
        // and no cards are read.
        if (organizationId == Guid.Empty)
            return Result<IReadOnlyList<YardCarInventoryItemDto>>.Success(Array.Empty<YardCarInventoryItemDto>());

        // Keeps only this tenant's cards on the requested layout that are neither soft-deleted nor
        // Inactive.
        var entities = _context.CarCards
            .AsNoTracking()
            .Where(c => c.OrganizationId == organizationId && c.LayoutId == query.LayoutId && c.DeletedAt == null && c.Status != CarCardStatus.Inactive);

        if (!string.IsNullOrWhiteSpace(query.CarTypeFilter))
        {
            var ct = query.CarTypeFilter.Trim();
            // Matches the trimmed car type exactly; a blank filter skips this step.
            entities = entities.Where(c => c.AarCarType == ct);
        }

        if (!string.IsNullOrWhiteSpace(query.SearchText))
        {
            var s = query.SearchText.Trim();
            // Substring match on reporting marks only. The trimmed text is placed inside a LIKE
            // pattern, so any % or _ in it acts as a wildcard.
            entities = entities.Where(c => EF.Functions.Like(c.ReportingMarks, $"%{s}%"));
        }

        // The projection runs in the query. Waybill fields are guarded by a null check, so a card
        // without a current waybill yields a null commodity and false flags.
        var list = await entities
            .OrderBy(c => c.CurrentLocationDescription)
            .ThenBy(c => c.ReportingMarks)
            .Select(c => new
            {
                c.Id,
                c.ReportingMarks,
                c.RoadNumber,
                c.AarCarType,
                c.CarTypeDescription,
                c.CurrentLocationDescription,
                c.Status,
                c.IsForeign,
                Commodity = c.CurrentWaybill != null ? c.CurrentWaybill.Commodity : null,
                IsHazmat = c.CurrentWaybill != null && c.CurrentWaybill.IsHazmat,
                HasWaybill = c.CurrentWaybill != null
            })
            .ToListAsync(cancellationToken);

        return Result<IReadOnlyList<YardCarInventoryItemDto>>.Success(list.Select(c =>
        {
            // A card counts as loaded only if it has a waybill with a non-blank commodity. For
            // example, a waybill with a blank commodity gives Empty and "Awaiting bill".
            var hasLoad = c.HasWaybill && !string.IsNullOrWhiteSpace(c.Commodity);
            return new YardCarInventoryItemDto
            {
                CardId = c.Id,
                ReportingMarks = string.IsNullOrWhiteSpace(c.RoadNumber) ? c.ReportingMarks : $"{c.ReportingMarks} {c.RoadNumber}",
                CarType = !string.IsNullOrWhiteSpace(c.AarCarType) ? c.AarCarType : (string.IsNullOrWhiteSpace(c.CarTypeDescription) ? "—" : c.CarTypeDescription),
                TrackName = string.IsNullOrWhiteSpace(c.CurrentLocationDescription) ? "Unassigned" : c.CurrentLocationDescription,
                LoadState = hasLoad ? "Loaded" : "Empty",
                Commodity = hasLoad ? c.Commodity : "Empty",
                Destination = hasLoad ? $"Bill: {c.Commodity}" : "Awaiting bill",
                Status = c.Status.ToString(),
                IsBadOrder = c.Status == CarCardStatus.BadOrder,
                IsHazmat = c.IsHazmat,
                IsForeign = c.IsForeign,
            };
        }).ToList());
    }
}
