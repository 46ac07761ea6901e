/*
 * Lists the carrier interchange requests tied to one organization, newest first, as DTOs wrapped
 * in a Result. The handler rejects an empty organization id. It then builds a single database
 * query that drops soft-deleted rows, keeps the requests on the side the scope selects, sorts them
 * and projects them.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.Economy;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Economy;

/// <summary>
/// Scope defaults to AsOwner, so a caller passing only an organization id gets requests made
/// against that organization's published carriers.
/// </summary>
public record GetCarrierInterchangeRequestsQuery(
    Guid OrganizationId,
    CarrierInterchangeRequestScope Scope = CarrierInterchangeRequestScope.AsOwner) : IQuery<Result<IReadOnlyList<CarrierInterchangeRequestDto>>>;

public class GetCarrierInterchangeRequestsQueryHandler : IQueryHandler<GetCarrierInterchangeRequestsQuery, Result<IReadOnlyList<CarrierInterchangeRequestDto>>>
{
    private readonly IApplicationDbContext _context;

    public GetCarrierInterchangeRequestsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<IReadOnlyList<CarrierInterchangeRequestDto>>> HandleAsync(GetCarrierInterchangeRequestsQuery query, CancellationToken cancellationToken = default)
    {
        if (query.OrganizationId == Guid.Empty)
        {
            return Result<IReadOnlyList<CarrierInterchangeRequestDto>>.Failure("OrganizationId is required.");
        }

        var orgId = query.OrganizationId;
        var requests = _context.Set<CarrierInterchangeRequest>()
            .Where(r => r.DeletedAt == null);
        // AsOwner matches on the carrier owner; every other scope value falls through to matching
        // the requesting organization.
        requests = query.Scope == CarrierInterchangeRequestScope.AsOwner
            ? requests.Where(r => r.PublishedCarrierOwnerOrganizationId == orgId)
            : requests.Where(r => r.RequestingOrganizationId == orgId);

        // The projection runs inside the query, so only the listed columns are fetched; an
        // organization with no matching requests gets a successful empty list.
        var list = await requests.OrderByDescending(r => r.RequestedAt)
            .Select(r => new CarrierInterchangeRequestDto
            {
                Id = r.Id,
                PublishedCarrierId = r.PublishedCarrierId,
                PublishedCarrierOwnerOrganizationId = r.PublishedCarrierOwnerOrganizationId,
                RequestingOrganizationId = r.RequestingOrganizationId,
                RequestedNodeId = r.RequestedNodeId,
                Status = r.Status,
                RequestedAt = r.RequestedAt,
                RespondedAt = r.RespondedAt,
                RespondedBy = r.RespondedBy,
            })
            .ToListAsync(cancellationToken);

        return Result<IReadOnlyList<CarrierInterchangeRequestDto>>.Success(list);
    }
}
