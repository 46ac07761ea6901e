/*
 * Describes one subscription plan with its tier, prices, Stripe price identifiers and features. It
 * derives cent amounts and price labels from the decimal prices on each read.
 */
using NorraTia.Domain.Enums;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Application.DTOs.Billing
{
    /// <summary>
    /// SubscriptionPlanDto.cs
    /// Data Transfer Object for subscription plan information
    /// </summary>
    public class SubscriptionPlanDto
    {
        public Guid Id { get; set; }
        public SubscriptionTier Tier { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public decimal MonthlyPrice { get; set; }
        /// <summary>
        /// Optional. When null, AnnualPriceCents is null and AnnualPriceDisplay shows "N/A". The
        /// cent properties multiply by 100 and then cast to int, so any fraction of a cent is
        /// truncated: 9.999 becomes 999.
        /// </summary>
        public decimal? AnnualPrice { get; set; }

        /// <summary>Monthly price in cents</summary>
        public int MonthlyPriceCents => (int)(MonthlyPrice * 100);

        /// <summary>Annual price in cents</summary>
        public int? AnnualPriceCents => AnnualPrice.HasValue ? (int)(AnnualPrice.Value * 100) : null;

        public string? StripeMonthlyPriceId { get; set; }
        public string? StripeAnnualPriceId { get; set; }
        public bool IsActive { get; set; }
        public int DisplayOrder { get; set; }

        public PlanFeatures Features { get; set; } = new();

        /// <summary>
        /// Human-readable pricing display
        /// </summary>
        public string MonthlyPriceDisplay => MonthlyPrice == 0 ? "Free" : $"${MonthlyPrice:F2}/month";
        /// <summary>
        /// Checks null before zero, so a missing price reads "N/A", a zero price reads "Free", and
        /// 249 reads "$249.00/year".
        /// </summary>
        public string AnnualPriceDisplay => AnnualPrice == null ? "N/A" : AnnualPrice == 0 ? "Free" : $"${AnnualPrice:F2}/year";
    }
}
