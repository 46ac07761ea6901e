/*
 * Computes refund statistics from the current tenant's non-deleted refund requests. All matching
 * rows are loaded into memory once. Every count, sum, rate and breakdown is then worked out with
 * LINQ to Objects over that list. With no tenant, a DTO holding default values is returned.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.FinOps;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.FinOps;

public class GetRefundAnalyticsQuery : IQuery<RefundAnalyticsDto>
{
}

public class GetRefundAnalyticsQueryHandler : IQueryHandler<GetRefundAnalyticsQuery, RefundAnalyticsDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetRefundAnalyticsQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<RefundAnalyticsDto> HandleAsync(GetRefundAnalyticsQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;

        if (!tenantId.HasValue)
        {
            return new RefundAnalyticsDto();
        }

        // Every non-deleted refund of the organization is materialized here, so memory use grows
        // with the tenant's refund history.
        var refunds = await _context.RefundRequests
            .Where(r => r.OrganizationId == tenantId.Value && r.DeletedAt == null)
            .ToListAsync(cancellationToken);

        var processedRefunds = refunds.Where(r => r.Status == RefundStatus.Processed).ToList();
        // Only Processed refunds count toward the refunded total. A processed refund with no
        // ApprovedAmount adds 0 to the total but still counts in the average below. For example,
        // amounts 100 and null give a total of 100 and an average of 50.
        var totalRefunded = processedRefunds.Sum(r => r.ApprovedAmount ?? 0);

        // Pending requests are left out of the rate's denominator. The cast to decimal stops the
        // division from being integer division. For example, 2 Approved, 1 Processed and 1
        // Rejected give 3 / 4 = 0.75, which is reported below as 75.00.
        var decidedRefunds = refunds.Where(r => r.Status == RefundStatus.Approved || r.Status == RefundStatus.Processed || r.Status == RefundStatus.Rejected).ToList();
        var approvalRate = decidedRefunds.Count > 0
            ? (decimal)decidedRefunds.Count(r => r.Status == RefundStatus.Approved || r.Status == RefundStatus.Processed) / decidedRefunds.Count
            : 0m;

        // Groups every request, whatever its status, by the enum name of its reason. The
        // dictionary is empty when there are no refunds.
        var reasonBreakdown = refunds
            .GroupBy(r => r.Reason.ToString())
            .ToDictionary(g => g.Key, g => g.Count());

        return new RefundAnalyticsDto
        {
            TotalRequests = refunds.Count,
            PendingRequests = refunds.Count(r => r.Status == RefundStatus.Pending),
            ApprovedRequests = refunds.Count(r => r.Status == RefundStatus.Approved),
            RejectedRequests = refunds.Count(r => r.Status == RefundStatus.Rejected),
            ProcessedRequests = processedRefunds.Count,
            TotalRefundedAmount = totalRefunded,
            AverageRefundAmount = processedRefunds.Count > 0 ? totalRefunded / processedRefunds.Count : 0m,
            ApprovalRate = Math.Round(approvalRate * 100, 2),
            AutoApprovedCount = refunds.Count(r => r.AutoApproved),
            RetentionSuccessCount = refunds.Count(r => r.RetentionOfferAccepted),
            ReasonBreakdown = reasonBreakdown
        };
    }
}
