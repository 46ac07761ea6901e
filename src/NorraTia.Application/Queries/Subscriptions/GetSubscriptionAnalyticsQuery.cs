using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Subscriptions;

/// <summary>
/// Query to get subscription analytics.
/// </summary>
public class GetSubscriptionAnalyticsQuery : IQuery<SubscriptionAnalyticsDto>
{
}

/// <summary>
/// Subscription analytics dto (platform-wide metrics).
/// </summary>
public class SubscriptionAnalyticsDto
{
    /// <summary>
    /// Total active subscriptions
    /// </summary>
    public int TotalActiveSubscriptions { get; set; }

    /// <summary>
    /// Total trial subscriptions
    /// </summary>
    public int TotalTrialSubscriptions { get; set; }

    /// <summary>
    /// Total cancelled subscriptions
    /// </summary>
    public int TotalCancelledSubscriptions { get; set; }

    /// <summary>
    /// Subscriptions by plan
    /// </summary>
    public Dictionary<string, int> SubscriptionsByPlan { get; set; } = new();

    /// <summary>
    /// Subscriptions by tier
    /// </summary>
    public Dictionary<string, int> SubscriptionsByTier { get; set; } = new();

    /// <summary>
    /// Monthly recurring revenue (MRR)
    /// </summary>
    public decimal MonthlyRecurringRevenue { get; set; }

    /// <summary>
    /// Annual recurring revenue (ARR)
    /// </summary>
    public decimal AnnualRecurringRevenue { get; set; }

    /// <summary>
    /// Trials started this month
    /// </summary>
    public int TrialsStartedThisMonth { get; set; }

    /// <summary>
    /// Trials converted to paid this month
    /// </summary>
    public int TrialsConvertedThisMonth { get; set; }

    /// <summary>
    /// Trial conversion rate %
    /// </summary>
    public decimal TrialConversionRate { get; set; }

    /// <summary>
    /// Cancellations this month
    /// </summary>
    public int CancellationsThisMonth { get; set; }

    /// <summary>
    /// Churn rate %
    /// </summary>
    public decimal ChurnRate { get; set; }

    /// <summary>
    /// Average revenue per user
    /// </summary>
    public decimal AverageRevenuePerUser { get; set; }

    /// <summary>
    /// Revenue this month
    /// </summary>
    public decimal RevenueThisMonth { get; set; }

    /// <summary>
    /// Revenue last month
    /// </summary>
    public decimal RevenueLastMonth { get; set; }

    /// <summary>
    /// Revenue growth rate %
    /// </summary>
    public decimal RevenueGrowthRate { get; set; }

    /// <summary>
    /// Last updated
    /// </summary>
    public DateTime LastUpdated { get; set; }
}
