/*
 * Loads one duplicate group of the current organization, together with its members, and flattens
 * it into a detail DTO. An empty id, a missing tenant or no matching group each come back as a
 * failed Result, not an exception.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.RollingStock;

public class GetDuplicateGroupDetailHandler : IQueryHandler<GetDuplicateGroupDetailQuery, Result<DuplicateGroupDetailDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetDuplicateGroupDetailHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<DuplicateGroupDetailDto>> HandleAsync(GetDuplicateGroupDetailQuery query, CancellationToken cancellationToken)
    {
        // An empty id is rejected before the tenant lookup and before any database query.
        if (query.GroupId == Guid.Empty)
        {
            return Result<DuplicateGroupDetailDto>.Failure("GroupId required");
        }

        var tenantId = _tenantService.CurrentTenantId;
        if (!tenantId.HasValue)
        {
            return Result<DuplicateGroupDetailDto>.Failure("No organization context");
        }

        // Matching on both id and organization means a group owned by another organization is
        // reported the same as a missing one. Include loads the members in the same query so
        // MemberItemIds can be built from them.
        var group = await _context.DuplicateGroups
            .Include(g => g.Members)
            .FirstOrDefaultAsync(g => g.Id == query.GroupId && g.OrganizationId == tenantId.Value, cancellationToken);

        if (group == null)
        {
            return Result<DuplicateGroupDetailDto>.Failure("Duplicate group not found");
        }

        // Enums are sent as their names. When UpdatedAt is null it falls back to CreatedAt, so the
        // DTO always carries an update time.
        var result = new DuplicateGroupDetailDto
        {
            GroupId = group.Id,
            ParentItemId = group.ParentItemId,
            Status = group.Status.ToString(),
            Confidence = group.ConfidenceLevel.ToString(),
            Method = group.DetectionMethod.ToString(),
            CreatedAt = group.CreatedAt,
            UpdatedAt = group.UpdatedAt ?? group.CreatedAt,
            MemberItemIds = group.Members.Select(m => m.Id).ToList(),
            ResolutionNotes = group.ResolutionNotes
        };

        return Result<DuplicateGroupDetailDto>.Success(result);
    }
}
