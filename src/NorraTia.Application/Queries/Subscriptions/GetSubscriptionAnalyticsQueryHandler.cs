/*
 * Builds a snapshot of subscription analytics by loading every non-deleted organization
 * subscription, with its plan, into memory and then computing all figures with in-memory LINQ. The
 * loaded subscriptions are split by status into active, trialing and cancelled lists. Recurring
 * revenue, plan and tier counts and average revenue per user come from the active list. Trial,
 * cancellation and revenue windows are measured against the start of the current UTC month.
 * Amounts are converted from cents to decimal units, and each percentage falls back to zero when
 * its denominator is zero.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Subscriptions;

/// <summary>
/// Handler for GetSubscriptionAnalyticsQuery.
/// </summary>
public class GetSubscriptionAnalyticsQueryHandler
    : IQueryHandler<GetSubscriptionAnalyticsQuery, SubscriptionAnalyticsDto>
{
    private readonly IApplicationDbContext _context;

    public GetSubscriptionAnalyticsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<SubscriptionAnalyticsDto> HandleAsync(
        GetSubscriptionAnalyticsQuery query,
        CancellationToken cancellationToken)
    {
        // Both month boundaries come from one clock reading, so every comparison uses the same
        // instant. Late in any month, firstDayOfMonth is midnight on the 1st of that month and
        // firstDayOfLastMonth is the 1st of the month before. AddMonths(-1) rolls January back to
        // December of the prior year.
        var now = DateTime.UtcNow;
        var firstDayOfMonth = new DateTime(now.Year, now.Month, 1);
        var firstDayOfLastMonth = firstDayOfMonth.AddMonths(-1);

        // Include loads Plan so that the later price, name and tier reads have the plan available.
        // ToListAsync issues the single database query, and every filter after it runs on this
        // list.
        var subscriptions = await _context.OrganizationSubscriptions
            .Include(s => s.Plan)
            .Where(s => s.DeletedAt == null)
            .ToListAsync(cancellationToken);

        var activeSubscriptions = subscriptions
            .Where(s => s.Status == SubscriptionStatus.Active)
            .ToList();

        var trialSubscriptions = subscriptions
            .Where(s => s.Status == SubscriptionStatus.Trialing)
            .ToList();

        var cancelledSubscriptions = subscriptions
            .Where(s => s.Status == SubscriptionStatus.Cancelled)
            .ToList();

        // Calculate MRR
        var mrr = activeSubscriptions.Sum(s =>
        {
            // Normalises each active subscription to a monthly amount. A monthly plan at 2900
            // cents gives 29.00. An annual plan at 29000 cents gives 290 / 12 ≈ 24.17. With no
            // annual price, the monthly price times 12 is used, which gives back the monthly
            // price. Any other interval adds 0.
            if (s.BillingInterval == BillingInterval.Monthly)
            {
                return s.Plan.MonthlyPriceCents / 100m;
            }
            else if (s.BillingInterval == BillingInterval.Annual)
            {
                var annualPrice = s.Plan.AnnualPriceCents ?? (s.Plan.MonthlyPriceCents * 12);
                return (annualPrice / 100m) / 12m; // Monthly equivalent
            }
            return 0m;
        });

        // Because MRR already holds monthly equivalents, an annual subscription counts here at its
        // annual price.
        var arr = mrr * 12;

        // Subscriptions by plan
        var subscriptionsByPlan = activeSubscriptions
            .GroupBy(s => s.Plan.Name)
            .ToDictionary(g => g.Key, g => g.Count());

        // Keys are plan names or tier enum names, and values count active subscriptions only.
        // Plans that share a name merge into one entry.
        var subscriptionsByTier = activeSubscriptions
            .GroupBy(s => s.Plan.Tier.ToString())
            .ToDictionary(g => g.Key, g => g.Count());

        // Trial metrics
        var trialsStartedThisMonth = subscriptions.Count(s =>
            s.Status == SubscriptionStatus.Trialing &&
            s.CreatedAt >= firstDayOfMonth);

        // A converted trial is one now Active, created this month, whose trial end has passed.
        // Converted subscriptions no longer have Trialing status, so they are not in
        // trialsStartedThisMonth.
        var trialsConvertedThisMonth = subscriptions.Count(s =>
            s.Status == SubscriptionStatus.Active &&
            s.CreatedAt >= firstDayOfMonth &&
            s.TrialEndDate.HasValue &&
            s.TrialEndDate.Value <= now);

        // The decimal cast avoids integer division. With 1 converted and 4 trialing, int division
        // would give 0, while this gives 25.
        var trialConversionRate = trialsStartedThisMonth > 0
            ? (decimal)trialsConvertedThisMonth / trialsStartedThisMonth * 100
            : 0;

        // Cancellation metrics
        var cancellationsThisMonth = cancelledSubscriptions.Count(s =>
            s.CancelledAt.HasValue &&
            s.CancelledAt.Value >= firstDayOfMonth);

        // The churn base counts active or cancelled subscriptions created before this month. For
        // example, 3 cancellations against 60 gives a 5 percent churn rate.
        var customersLastMonth = subscriptions.Count(s =>
            (s.Status == SubscriptionStatus.Active || s.Status == SubscriptionStatus.Cancelled) &&
            s.CreatedAt < firstDayOfMonth);

        var churnRate = customersLastMonth > 0
            ? (decimal)cancellationsThisMonth / customersLastMonth * 100
            : 0;

        // ARPU
        var arpu = activeSubscriptions.Count > 0
            ? mrr / activeSubscriptions.Count
            : 0;

        // Revenue metrics
        var revenueThisMonth = activeSubscriptions
            .Where(s => s.CurrentPeriodStart >= firstDayOfMonth)
            .Sum(s =>
            {
                // Unlike MRR, an annual subscription whose current period started this month adds
                // its full annual price here, so 29000 cents counts as 290.
                if (s.BillingInterval == BillingInterval.Monthly)
                    return s.Plan.MonthlyPriceCents / 100m;
                else if (s.BillingInterval == BillingInterval.Annual)
                    return (s.Plan.AnnualPriceCents ?? s.Plan.MonthlyPriceCents * 12) / 100m;
                return 0m;
            });

        // The window is half-open, from the 1st of last month up to but not including the 1st of
        // this month. Only subscriptions still active are summed.
        var revenueLastMonth = activeSubscriptions
            .Where(s => s.CurrentPeriodStart >= firstDayOfLastMonth &&
                       s.CurrentPeriodStart < firstDayOfMonth)
            .Sum(s =>
            {
                if (s.BillingInterval == BillingInterval.Monthly)
                    return s.Plan.MonthlyPriceCents / 100m;
                else if (s.BillingInterval == BillingInterval.Annual)
                    return (s.Plan.AnnualPriceCents ?? s.Plan.MonthlyPriceCents * 12) / 100m;
                return 0m;
            });

        // Revenue of 1200 this month against 1000 last month gives 20. The result is 0 when last
        // month had no revenue.
        var revenueGrowthRate = revenueLastMonth > 0
            ? ((revenueThisMonth - revenueLastMonth) / revenueLastMonth) * 100
            : 0;

        // LastUpdated takes a fresh UtcNow reading rather than reusing now.
        return new SubscriptionAnalyticsDto
        {
            TotalActiveSubscriptions = activeSubscriptions.Count,
            TotalTrialSubscriptions = trialSubscriptions.Count,
            TotalCancelledSubscriptions = cancelledSubscriptions.Count,
            MonthlyRecurringRevenue = mrr,
            AnnualRecurringRevenue = arr,
            SubscriptionsByPlan = subscriptionsByPlan,
            SubscriptionsByTier = subscriptionsByTier,
            TrialsStartedThisMonth = trialsStartedThisMonth,
            TrialsConvertedThisMonth = trialsConvertedThisMonth,
            TrialConversionRate = trialConversionRate,
            CancellationsThisMonth = cancellationsThisMonth,
            ChurnRate = churnRate,
            AverageRevenuePerUser = arpu,
            RevenueThisMonth = revenueThisMonth,
            RevenueLastMonth = revenueLastMonth,
            RevenueGrowthRate = revenueGrowthRate,
            LastUpdated = DateTime.UtcNow
        };
    }
}
