namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// X (Twitter) Campaign Objectives for Ads API.
/// </summary>
public enum XCampaignObjective
{
    /// <summary>
    /// The enum carries no explicit values, so the numeric value of each member follows declaration
    /// order.
    /// </summary>
    Reach,
    VideoViews,
    PreRollViews,
    AppInstalls,
    WebsiteTraffic,
    Engagements,
    Followers,
    AppReengagements
}
