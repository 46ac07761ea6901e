/*
 * Gathers a creator's profile, application review state, commission and referral figures, earnings
 * and social platform links into one account view. Earnings are held as whole cents and exposed as
 * decimal currency. TotalFollowers is summed from PlatformLinks each time it is read.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Creators
{
    /// <summary>
    /// Full creator account details
    /// </summary>
    public class CreatorAccountDto
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public Guid OrganizationId { get; set; }

        // Profile
        public string DisplayName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string? Bio { get; set; }
        public string ContentFocus { get; set; } = string.Empty;
        public string WhyJoin { get; set; } = string.Empty;
        public string HowHeardAboutUs { get; set; } = string.Empty;
        public string? WebsiteUrl { get; set; }
        public int? EstimatedTotalAudience { get; set; }
        public string? PublicSlug { get; set; }
        /// <summary>
        /// Built from PublicSlug on each read. The slug "rail-fan" gives "/creator/rail-fan", and a
        /// null slug gives null.
        /// </summary>
        public string? PublicPageUrl => PublicSlug != null ? $"/creator/{PublicSlug}" : null;

        // Application state
        public CreatorStatus Status { get; set; }
        /// <summary>
        /// Uses the enum member's name through ToString, so renaming a CreatorStatus member changes
        /// the text shown.
        /// </summary>
        public string StatusDisplay => Status.ToString();
        public DateTime AppliedAt { get; set; }
        public DateTime? ApprovedAt { get; set; }
        public DateTime? RejectedAt { get; set; }
        public string? RejectionReason { get; set; }
        public string? ReviewNotes { get; set; }

        // Account linkage
        public bool IsLinkedToUser { get; set; }

        // Commission & referral
        public decimal CommissionPercent { get; set; }
        public decimal ReferralDiscountPercent { get; set; }
        public string? ReferralCode { get; set; }
        public int TotalReferrals { get; set; }
        public int ActiveReferrals { get; set; }

        // Earnings
        public decimal TotalEarnings => TotalEarningsCents / 100m;
        /// <summary>
        /// Divides the cents by 100m, a decimal, so no integer division occurs: 1250 cents reads as
        /// 12.50.
        /// </summary>
        public decimal PendingEarnings => PendingEarningsCents / 100m;
        public int TotalEarningsCents { get; set; }
        public int PendingEarningsCents { get; set; }
        public bool PayoutsEnabled { get; set; }
        public bool HasStripeAccount { get; set; }

        // Platform links
        public List<CreatorPlatformLinkDto> PlatformLinks { get; set; } = new();
        /// <summary>
        /// Takes FollowerCount from each link if present, else SubscriberCount, else 0. A link with
        /// 1200 followers plus one with only 300 subscribers totals 1500. Unlike
        /// CreatorPlatformLinkDto.BestFollowerCount, crawled counts are ignored.
        /// </summary>
        public int TotalFollowers => PlatformLinks.Sum(p => p.FollowerCount ?? p.SubscriberCount ?? 0);

        // Timestamps
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
