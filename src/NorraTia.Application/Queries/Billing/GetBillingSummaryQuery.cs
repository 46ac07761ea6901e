/*
 * Builds a billing summary for the current tenant from its newest subscription that is active,
 * trialing or past due, plus usage counts for items, photo storage, active members and successful
 * AI analyses. Without such a subscription the summary reports the Free plan with zero amounts and
 * fixed default limits. Prices are stored in cents and divided by 100 into decimal amounts. The
 * DTO classes at the end carry the result back to callers.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Billing;

public class GetBillingSummaryQuery : IQuery<BillingSummaryDto>
{
}

public class GetBillingSummaryQueryHandler : IQueryHandler<GetBillingSummaryQuery, BillingSummaryDto>
{
    private readonly IApplicationDbContext _context;

    public GetBillingSummaryQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<BillingSummaryDto> HandleAsync(GetBillingSummaryQuery query, CancellationToken cancellationToken)
    {
        // Throws instead of returning an empty summary when the context has no tenant set.
        var organizationId = _context.CurrentTenantId ?? throw new InvalidOperationException("No organization context");

        // Get subscription with plan
        var subscription = await _context.OrganizationSubscriptions
            .Include(s => s.Plan)
            .Where(s => s.OrganizationId == organizationId &&
                       (s.Status == Domain.Enums.SubscriptionStatus.Active ||
                        s.Status == Domain.Enums.SubscriptionStatus.Trialing ||
                        s.Status == Domain.Enums.SubscriptionStatus.PastDue))
            .OrderByDescending(s => s.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);

        // Get current usage
        var itemCount = await _context.RollingStocks.CountAsync(cancellationToken);
        var photoCount = await _context.Photos.Where(p => p.DeletedAt == null).CountAsync(cancellationToken);
        // Only photos without a DeletedAt value are summed, with FileSize read as a nullable long
        // that falls back to 0.
        var storageBytes = await _context.Photos
            .Where(p => p.DeletedAt == null)
            .SumAsync(p => (long?)p.FileSize ?? 0, cancellationToken);
        // Counts only members of this organization whose status is Active.
        var memberCount = await _context.OrganizationMemberships.CountAsync(m => m.OrganizationId == organizationId && m.Status == Domain.Enums.MemberStatus.Active, cancellationToken);
        var aiAnalysisCount = await _context.VisionAnalysisLogs.Where(v => v.Success == true).CountAsync(cancellationToken);

        // Build charges from subscription
        var charges = new List<ChargeDto>();
        // A charge is listed only for an Active subscription, so trialing or past-due plans show
        // no recent charges; a plan with MonthlyPriceCents of 1999 gives an Amount of 19.99.
        if (subscription != null && subscription.Status == Domain.Enums.SubscriptionStatus.Active)
        {
            charges.Add(new ChargeDto
            {
                Date = subscription.CurrentPeriodStart,
                Description = $"{subscription.Plan.Name} Plan - Monthly Subscription",
                Amount = (decimal)subscription.Plan.MonthlyPriceCents / 100m,
                Status = "Paid"
            });
        }

        // BillingInterval is "year" only when the subscription's interval is Year, and a missing
        // subscription gives "month". Both MonthlyAmount and NextPaymentAmount come from
        // MonthlyPriceCents. Without a subscription the limits fall back to 100 items, 1 GB of
        // storage, 1 member and 10 analyses.
        var summary = new BillingSummaryDto
        {
            PlanName = subscription?.Plan.Name ?? "Free",
            MonthlyAmount = (decimal)(subscription?.Plan.MonthlyPriceCents ?? 0) / 100m,
            BillingInterval = subscription?.BillingInterval == Domain.Entities.BillingInterval.Year ? "year" : "month",
            NextPaymentDate = subscription?.CurrentPeriodEnd,
            NextPaymentAmount = (decimal)(subscription?.Plan.MonthlyPriceCents ?? 0) / 100m,
            CurrentUsage = new UsageDto
            {
                ItemCount = itemCount,
                StorageBytes = storageBytes,
                TeamMembers = memberCount,
                AiAnalyses = aiAnalysisCount
            },
            Limits = subscription != null
                ? new LimitsDto
                {
                    MaxItems = subscription.Plan.Features.MaxInventoryItems,
                    MaxStorageGb = subscription.Plan.Features.MaxStorageGb,
                    MaxTeamMembers = subscription.Plan.Features.MaxTeamMembers,
                    MaxAiAnalyses = subscription.Plan.Features.MaxAiAnalysesPerMonth
                }
                : new LimitsDto
                {
                    MaxItems = 100,
                    MaxStorageGb = 1,
                    MaxTeamMembers = 1,
                    MaxAiAnalyses = 10
                },
            RecentCharges = charges
        };

        return summary;
    }
}

public class BillingSummaryDto
{
    public string PlanName { get; set; } = string.Empty;
    public decimal MonthlyAmount { get; set; }
    public string BillingInterval { get; set; } = "month";
    public DateTime? NextPaymentDate { get; set; }
    public decimal NextPaymentAmount { get; set; }
    public UsageDto CurrentUsage { get; set; } = new();
    public LimitsDto Limits { get; set; } = new();
    public List<ChargeDto> RecentCharges { get; set; } = new();
}

/// <summary>
/// StorageBytes is a long because it holds the summed file sizes of the counted photos.
/// </summary>
public class UsageDto
{
    public int ItemCount { get; set; }
    public long StorageBytes { get; set; }
    public int TeamMembers { get; set; }
    public int AiAnalyses { get; set; }
}

/// <summary>
/// MaxItems and MaxAiAnalyses are nullable while the storage and member limits are not; the Free
/// defaults set all four.
/// </summary>
public class LimitsDto
{
    public int? MaxItems { get; set; }
    public int MaxStorageGb { get; set; }
    public int MaxTeamMembers { get; set; }
    public int? MaxAiAnalyses { get; set; }
}

/// <summary>
/// Status is a free-form string, and the handler writes only "Paid".
/// </summary>
public class ChargeDto
{
    public DateTime Date { get; set; }
    public string Description { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string Status { get; set; } = string.Empty;
}
