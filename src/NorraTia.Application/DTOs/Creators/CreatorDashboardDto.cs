/*
 * Feeds a creator's dashboard with the referral code and link, commission rates, earnings, payout
 * readiness and a list of recent referrals.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Creators
{
    public class CreatorDashboardDto
    {
        public Guid CreatorAccountId { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public CreatorStatus Status { get; set; }
        public string? ReferralCode { get; set; }
        public string ReferralUrl { get; set; } = string.Empty;
        public decimal CommissionPercent { get; set; }
        public decimal ReferralDiscountPercent { get; set; }
        public int TotalReferrals { get; set; }
        public int ActiveReferrals { get; set; }
        /// <summary>
        /// Unlike CreatorAccountDto, earnings here are already decimal amounts, not cents.
        /// </summary>
        public decimal TotalEarnings { get; set; }
        public decimal PendingEarnings { get; set; }
        public decimal ThisMonthEarnings { get; set; }
        public bool PayoutsEnabled { get; set; }
        public bool HasStripeAccount { get; set; }
        /// <summary>
        /// Defaults to 25.00 whenever the caller does not set it.
        /// </summary>
        public decimal MinimumPayout { get; set; } = 25.00m;
        public DateTime? NextPayoutDate { get; set; }
        public List<ReferralSummaryDto> RecentReferrals { get; set; } = new();
    }

    public class ReferralSummaryDto
    {
        public Guid Id { get; set; }
        public DateTime ReferredAt { get; set; }
        public string? PlanName { get; set; }
        public ReferralStatus Status { get; set; }
        public string StatusDisplay => Status.ToString();
        public decimal TotalCommissionEarned { get; set; }
        /// <summary>
        /// True for Active and Converted referrals; every other ReferralStatus counts as inactive.
        /// </summary>
        public bool IsActive => Status == ReferralStatus.Active || Status == ReferralStatus.Converted;
    }
}
