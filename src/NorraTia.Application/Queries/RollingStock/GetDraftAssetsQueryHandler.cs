using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RollingStock;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RollingStock;

/// <summary>
/// Returns the authenticated organization's in-progress draft rolling stock records
/// (IsDraft = true, not soft-deleted), newest first, filtered by an explicit
/// OrganizationId predicate.
/// </summary>
public class GetDraftAssetsQueryHandler : IQueryHandler<GetDraftAssetsQuery, List<RollingStockDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetDraftAssetsQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<List<RollingStockDto>> HandleAsync(
        GetDraftAssetsQuery query,
        CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        // With no tenant resolved, an empty list is returned rather than running an unfiltered
        // query across every organization.
        if (!tenantId.HasValue)
            return new List<RollingStockDto>();

        // Most recently active drafts first. LastEditedAt is the primary sort key;
        // CreatedAt is a fallback for fresh uploads that haven't been edited yet (LastEditedAt
        // is null on those).
        var drafts = await _context.RollingStocks
            .Where(r => r.OrganizationId == tenantId.Value &&
                        r.DeletedAt == null &&
                        r.IsDraft)
            .OrderByDescending(r => r.LastEditedAt ?? r.CreatedAt)
            .ToListAsync(cancellationToken);

        // An empty draft list still issues the photo query; Contains over an empty list matches
        // nothing, so every count falls back to zero.
        var draftIds = drafts.Select(d => d.Id).ToList();

        // Tag to the RollingStock entity so a photo that happens to share a Guid with a draft item
        // can't be miscounted or surface the wrong thumbnail.
        var photoRows = await _context.Photos
            .Where(p => p.EntityType == "RollingStock" &&
                        draftIds.Contains(p.EntityId) &&
                        p.DeletedAt == null)
            .Select(p => new { p.Id, p.EntityId, p.IsPrimary, p.DisplayOrder })
            .ToListAsync(cancellationToken);

        // Only drafts with at least one live photo get an entry, so later lookups must handle a
        // missing key.
        var photosByDraft = photoRows.GroupBy(p => p.EntityId)
            .ToDictionary(g => g.Key, g => g.ToList());

        var photoCountByDraft = photosByDraft.ToDictionary(x => x.Key, x => x.Value.Count);

        var primaryPhotoByDraft = photosByDraft.ToDictionary(
            x => x.Key,
            x =>
            {
                // An explicit primary photo wins; otherwise the lowest DisplayOrder is used. With
                // photos ordered 2 and 0 and none primary, the order-0 photo becomes the
                // thumbnail.
                var chosen = x.Value.FirstOrDefault(p => p.IsPrimary)
                          ?? x.Value.OrderBy(p => p.DisplayOrder).FirstOrDefault();
                // Groups are never empty, so chosen is always set here; the null branch only keeps
                // the type nullable.
                return chosen is null ? null : $"/api/photos/{chosen.Id}/thumbnail";
            });

        // Projection runs in memory over the already-sorted drafts, so output order matches the
        // LastEditedAt/CreatedAt sort.
        return drafts.Select(d => new RollingStockDto
        {
            Id = d.Id,
            OrganizationId = d.OrganizationId,
            Name = d.Name,
            ReportingMark = d.ReportingMark,
            RoadNumber = d.RoadNumber,
            RoadName = d.RoadName,
            Type = d.Type,
            Scale = d.Scale,
            Manufacturer = d.Manufacturer,
            ModelNumber = d.ModelNumber,
            Condition = d.Condition,
            Notes = d.Notes,
            IsDuplicate = d.IsDuplicate,
            ParentItemId = d.ParentItemId,
            IsActive = d.IsActive,
            VisionConfidence = d.VisionConfidence,
            PhotoCount = photoCountByDraft.ContainsKey(d.Id) ? photoCountByDraft[d.Id] : 0,
            PrimaryPhotoUrl = primaryPhotoByDraft.GetValueOrDefault(d.Id),
            CreatedAt = d.CreatedAt,
            UpdatedAt = d.UpdatedAt
        }).ToList();
    }
}
