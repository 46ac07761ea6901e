/*
 * Records one page view with campaign, device, location, engagement and waitlist-conversion data.
 * Create builds the row with a sequential ID and classifies the visitor once through DetectBot
 * from the user agent. Later calls to UpdateEngagement and MarkAsConverted fill in results and
 * stamp UpdatedAt. Within this class IsBot is assigned only in Create, so reassigning UserAgent
 * afterwards does not reclassify the visit.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    public class PageAnalytics : BaseEntity
    {
        // Page info
        public string PagePath { get; set; } = string.Empty;
        public string SessionId { get; set; } = string.Empty;
        
        // Visit info
        public string? IpAddress { get; set; }
        public string? UserAgent { get; set; }
        public bool IsBot { get; private set; }
        
        // Campaign tracking
        public string? Referrer { get; set; }
        public string? UtmSource { get; set; }
        public string? UtmMedium { get; set; }
        public string? UtmCampaign { get; set; }
        public string? UtmContent { get; set; }
        public string? UtmTerm { get; set; }
        public string? FbClickId { get; set; }
        public string? GoogleClickId { get; set; }
        
        // Device info
        public string? DeviceType { get; set; }
        public string? Browser { get; set; }
        public string? OperatingSystem { get; set; }
        public string? ScreenResolution { get; set; }
        
        // Location (optional)
        public string? Country { get; set; }
        public string? Region { get; set; }
        public string? City { get; set; }
        
        // Engagement
        public int? TimeOnPageSeconds { get; set; }
        public bool BounceVisit { get; set; }
        public int? ScrollDepthPercent { get; set; }
        
        // Conversion tracking
        public bool ConvertedToWaitlist { get; set; }
        public Guid? WaitlistEntryId { get; set; }
        
        // Methods
        public static bool DetectBot(string? userAgent)
        {
            // A missing or empty user agent counts as a bot, so Create called with the default
            // null userAgent yields IsBot = true.
            if (string.IsNullOrEmpty(userAgent))
                return true;

            // Lowercased once so that the all-lowercase patterns match regardless of case. For
            // example, "Mozilla/5.0 (compatible; Googlebot/2.1)" becomes "...googlebot/2.1)" and
            // matches "bot".
            var ua = userAgent.ToLowerInvariant();
            var botPatterns = new[]
            {
                "health probe", "appinsights", "alwayson",  // Azure monitoring probes
                "bot", "crawler", "spider", "curl", "facebook",
                "facebot", "twitterbot", "googlebot", "bingbot",
                "slurp", "duckduckbot", "baiduspider", "yandexbot",
                "sogou", "exabot", "ia_archiver", "mj12bot",
                "ahrefsbot", "semrushbot", "dotbot", "petalbot",
                "headless", "python", "wget", "axios", "node-fetch"
            };

            // Matching is by plain substring and any single hit marks a bot; the order of the
            // patterns only affects how early Any stops.
            return botPatterns.Any(pattern => ua.Contains(pattern));
        }

        public static PageAnalytics Create(
            string pagePath,
            string sessionId,
            string? ipAddress = null,
            string? userAgent = null)
        {
            // Only the page, session, IP address and user agent are set here. The campaign, device
            // and location fields start null, and the caller assigns them through their public
            // setters.
            return new PageAnalytics
            {
                Id = SequentialGuid.NewGuid(),
                PagePath = pagePath,
                SessionId = sessionId,
                IpAddress = ipAddress,
                UserAgent = userAgent,
                IsBot = DetectBot(userAgent),
                CreatedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// The flag and the linked waitlist entry are set together so they stay consistent; calling
        /// again overwrites the entry ID.
        /// </summary>
        public void MarkAsConverted(Guid waitlistEntryId)
        {
            ConvertedToWaitlist = true;
            WaitlistEntryId = waitlistEntryId;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// The values are stored as given with no range check on the time or the scroll depth, and
        /// each call replaces all three.
        /// </summary>
        public void UpdateEngagement(int timeOnPage, int scrollDepth, bool bounced)
        {
            TimeOnPageSeconds = timeOnPage;
            ScrollDepthPercent = scrollDepth;
            BounceVisit = bounced;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
