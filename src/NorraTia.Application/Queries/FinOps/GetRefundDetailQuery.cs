/*
 * Fetches one refund request of the current tenant as a detail DTO. The filter and the projection
 * run as a single database query that returns only the mapped columns. FirstOrDefaultAsync yields
 * null when nothing matches. Compared with the queue listing, this view adds the Stripe payment
 * and refund ids, the admin notes and the approver fields.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.FinOps;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.FinOps;

public class GetRefundDetailQuery : IQuery<RefundDetailDto?>
{
    public Guid RefundRequestId { get; set; }
}

public class GetRefundDetailQueryHandler : IQueryHandler<GetRefundDetailQuery, RefundDetailDto?>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetRefundDetailQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<RefundDetailDto?> HandleAsync(GetRefundDetailQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;

        // A missing tenant returns null, the same result as an unknown id.
        if (!tenantId.HasValue)
        {
            return null;
        }

        // Scoping by OrganizationId as well as Id means a refund id from another organization
        // returns null. Rows with DeletedAt set are excluded as well.
        return await _context.RefundRequests
            .Where(r => r.Id == query.RefundRequestId && r.OrganizationId == tenantId.Value && r.DeletedAt == null)
            .Select(r => new RefundDetailDto
            {
                Id = r.Id,
                OrganizationId = r.OrganizationId,
                UserId = r.UserId,
                StripeSubscriptionId = r.StripeSubscriptionId,
                StripePaymentIntentId = r.StripePaymentIntentId,
                StripeRefundId = r.StripeRefundId,
                Type = r.Type,
                RequestedAmount = r.RequestedAmount,
                ApprovedAmount = r.ApprovedAmount,
                Currency = r.Currency,
                Status = r.Status,
                Reason = r.Reason,
                ReasonDetails = r.ReasonDetails,
                AdminNotes = r.AdminNotes,
                ApprovedByUserId = r.ApprovedByUserId,
                ApprovedAt = r.ApprovedAt,
                ProcessedAt = r.ProcessedAt,
                AutoApproved = r.AutoApproved,
                RetentionOfferMade = r.RetentionOfferMade,
                RetentionOfferAccepted = r.RetentionOfferAccepted,
                CreatedAt = r.CreatedAt
            })
            .FirstOrDefaultAsync(cancellationToken);
    }
}
