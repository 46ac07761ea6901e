namespace NorraTia.Domain.Enums;

/// <summary>
/// Google Ads campaign type mapped to the channel field of the Ads API.
/// </summary>
public enum GoogleCampaignType
{
    /// <summary>Text ads displayed on Google Search results pages.</summary>
    Search = 0,

    /// <summary>Image-based banner ads displayed across Google Display Network.</summary>
    Display = 1,

    /// <summary>Pre-roll and in-stream video ads on YouTube.</summary>
    Video = 2,

    /// <summary>Product listing ads showing items with pricing and images in Google Shopping tabs.</summary>
    Shopping = 3,

    /// <summary>AI-optimized campaign type combining Search, Display, Video, and Discovery inventories.</summary>
    PerformanceMax = 4,

    /// <summary>Next-generation automated campaign format using predictive demand capture across Discovery, Feeds, Gmail, and YouTube.</summary>
    DemandGen = 5,

    /// <summary>Universal campaign for automatically promoting your mobile application across Google Search, Play Store, YouTube, and Display Network.</summary>
    App = 6,

    /// <summary>Ads for service-based businesses (e.g., home reform, medical, legal) with directory-style listing headers and verified business performance metrics.</summary>
    LocalServices = 7
}

/// <summary>
/// Google Ads automated bidding strategy type mapped to the <c>BiddingStrategyType</c> field of the Ads API.
/// Left unset, Google defaults to manual CPC; TargetCpa and TargetRoas require historical conversion volume
/// (30–45 days of conversion data) before Smart Bidding algorithms can optimise effectively.
/// </summary>
public enum GoogleBiddingStrategyType
{
    /// <summary>Manually set maximum cost-per-click bid; full control, no automation.</summary>
    ManualCpc = 0,

    /// <summary>Automatically maximise clicks within the daily budget (Maximize Clicks bidding strategy).</summary>
    MaximizeClicks = 1,

    /// <summary>Automatically maximise conversions within the daily budget (Maximize Conversions bidding strategy).</summary>
    MaximizeConversions = 2,

    /// <summary>Automatically maximise total conversion value within the daily budget (Maximize Conversion Value bidding strategy).</summary>
    MaximizeConversionValue = 3,

    /// <summary>Target a specific cost-per-acquisition (CPA) — maximises conversions while aiming for the target CPA on average.</summary>
    TargetCpa = 4,

    /// <summary>Target a specific return on ad spend (ROAS) percentage — Google automatically adjusts bids to hit the target over the campaign.</summary>
    TargetRoas = 5,

    /// <summary>Target a specific percentage of total impressions in the target market (Target Impression Share bidding strategy).</summary>
    TargetImpressionShare = 6
}
