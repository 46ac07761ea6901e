/*
 * Describes one social platform link with self-reported and crawled audience metrics. Two private
 * switches map the Platform enum to a display name and an icon class each time those properties
 * are read.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Creators
{
    /// <summary>
    /// Social platform link with metrics for display in lists and detail pages
    /// </summary>
    public class CreatorPlatformLinkDto
    {
        public Guid Id { get; set; }
        public SocialPlatform Platform { get; set; }
        public string PlatformName => GetPlatformName();
        public string PlatformIconClass => GetPlatformIconClass();
        public string PlatformUrl { get; set; } = string.Empty;
        public string? Handle { get; set; }

        // Metrics
        public int? FollowerCount { get; set; }
        /// <summary>
        /// Used only when FollowerCount is null, both in BestFollowerCount and in
        /// CreatorAccountDto.TotalFollowers.
        /// </summary>
        public int? SubscriberCount { get; set; }
        public int? AverageViews { get; set; }
        public string? PostFrequency { get; set; }

        // Verification
        public bool IsVerified { get; set; }
        public DateTime? VerifiedAt { get; set; }

        // Auto-crawl results
        public int? CrawledFollowerCount { get; set; }
        public DateTime? LastCrawledAt { get; set; }
        /// <summary>
        /// Prefers the crawled count, then FollowerCount, then SubscriberCount, then 0. A crawled
        /// 900 with a self-reported 1000 gives 900, and no counts at all give 0.
        /// </summary>
        public int BestFollowerCount => CrawledFollowerCount ?? FollowerCount ?? SubscriberCount ?? 0;

        /// <summary>
        /// Any unlisted enum value falls through to "Unknown"; X is shown as "X (Twitter)".
        /// </summary>
        private string GetPlatformName() => Platform switch
        {
            SocialPlatform.YouTube   => "YouTube",
            SocialPlatform.Instagram => "Instagram",
            SocialPlatform.TikTok    => "TikTok",
            SocialPlatform.Facebook  => "Facebook",
            SocialPlatform.X         => "X (Twitter)",
            SocialPlatform.Pinterest => "Pinterest",
            SocialPlatform.Website   => "Website",
            SocialPlatform.Other     => "Other",
            _                        => "Unknown"
        };

        /// <summary>
        /// The classes follow Font Awesome naming, with "fab" for brand icons and "fas" for generic
        /// ones. Other and any unlisted value share the link icon.
        /// </summary>
        private string GetPlatformIconClass() => Platform switch
        {
            SocialPlatform.YouTube   => "fab fa-youtube",
            SocialPlatform.Instagram => "fab fa-instagram",
            SocialPlatform.TikTok    => "fab fa-tiktok",
            SocialPlatform.Facebook  => "fab fa-facebook",
            SocialPlatform.X         => "fab fa-x-twitter",
            SocialPlatform.Pinterest => "fab fa-pinterest",
            SocialPlatform.Website   => "fas fa-globe",
            SocialPlatform.Other     => "fas fa-link",
            _                        => "fas fa-link"
        };
    }
}
