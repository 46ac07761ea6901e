/*
 * Lists the current tenant's refund requests, newest first, for a review queue, and can limit them
 * to one status. The base query is scoped to the organization and excludes soft-deleted rows. The
 * status filter is added only when one is given, and the result is then projected in the database
 * into RefundRequestDto.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.FinOps;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.FinOps;

public class GetRefundQueueQuery : IQuery<List<RefundRequestDto>>
{
    /// <summary>
    /// Null returns requests of every status. A value keeps only requests in exactly that status.
    /// </summary>
    public RefundStatus? Status { get; set; }
}

public class GetRefundQueueQueryHandler : IQueryHandler<GetRefundQueueQuery, List<RefundRequestDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetRefundQueueQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<List<RefundRequestDto>> HandleAsync(GetRefundQueueQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;

        // No current tenant yields an empty list instead of null.
        if (!tenantId.HasValue)
        {
            return new List<RefundRequestDto>();
        }

        var q = _context.RefundRequests.Where(r => r.OrganizationId == tenantId.Value && r.DeletedAt == null);

        if (query.Status.HasValue)
        {
            q = q.Where(r => r.Status == query.Status.Value);
        }

        // Sorting comes before the projection, so rows are ordered by the entity's CreatedAt,
        // which the DTO also carries.
        return await q
            .OrderByDescending(r => r.CreatedAt)
            .Select(r => new RefundRequestDto
            {
                Id = r.Id,
                UserId = r.UserId,
                StripeSubscriptionId = r.StripeSubscriptionId,
                Type = r.Type,
                RequestedAmount = r.RequestedAmount,
                ApprovedAmount = r.ApprovedAmount,
                Currency = r.Currency,
                Status = r.Status,
                Reason = r.Reason,
                ReasonDetails = r.ReasonDetails,
                AutoApproved = r.AutoApproved,
                RetentionOfferMade = r.RetentionOfferMade,
                RetentionOfferAccepted = r.RetentionOfferAccepted,
                CreatedAt = r.CreatedAt,
                ApprovedAt = r.ApprovedAt,
                ProcessedAt = r.ProcessedAt
            })
            .ToListAsync(cancellationToken);
    }
}
