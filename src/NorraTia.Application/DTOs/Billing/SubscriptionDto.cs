/*
 * Carries one organization's subscription with its plan's name, tier, prices and features
 * flattened alongside, so a page can show it without a second lookup. Both plan prices sit beside
 * the chosen BillingInterval, and CurrentPriceDisplay picks between them on each read.
 */
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Application.DTOs.Billing
    {
    /// <summary>
    /// SubscriptionDto.cs
    /// Subscription data transfer object
    /// </summary>
    public class SubscriptionDto
        {
        public Guid Id { get; set; }
        public Guid OrganizationId { get; set; }
        public Guid SubscriptionPlanId { get; set; }

        /// <summary>Front-end alias for SubscriptionPlanId</summary>
        public Guid PlanId => SubscriptionPlanId;

        public string PlanName { get; set; } = string.Empty;
        public SubscriptionTier PlanTier { get; set; }
        /// <summary>
        /// Free-text status. BillingOverviewDto counts only the exact strings "Active" and
        /// "Trialing" as an active subscription, so casing matters.
        /// </summary>
        public string Status { get; set; } = string.Empty;
        public BillingInterval BillingInterval { get; set; }
        public DateTime CurrentPeriodStart { get; set; }
        public DateTime CurrentPeriodEnd { get; set; }
        public DateTime? TrialEndDate { get; set; }
        public DateTime? CancelledAt { get; set; }
        public string? StripeSubscriptionId { get; set; }

        // From subscription plan
        public decimal MonthlyPrice { get; set; }
        /// <summary>
        /// CurrentPriceDisplay reads this for every interval other than Monthly. A monthly
        /// subscription at MonthlyPrice 24.99 shows "$24.99", and a price of zero on either
        /// interval shows "Free".
        /// </summary>
        public decimal? AnnualPrice { get; set; }

        /// <summary>
        /// The current interval's price as a display string ("$24.99"), or "Free".
        /// </summary>
        public string CurrentPriceDisplay =>
            BillingInterval == BillingInterval.Monthly
                ? (MonthlyPrice == 0 ? "Free" : $"${MonthlyPrice:F2}")
                : (AnnualPrice == 0 ? "Free" : $"${AnnualPrice:F2}");

        public DateTime CreatedAt { get; set; }

        public UsageMetrics CurrentUsage { get; set; } = new();
        public PlanFeatures Features { get; set; } = new();
        }
    }
