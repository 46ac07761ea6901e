namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// TikTok Campaign Objectives for Marketing API.
/// </summary>
public enum TikTokCampaignObjective
{
    /// <summary>
    /// The enum carries no explicit values, so the numeric value of each member is set by its
    /// position; inserting a member above others shifts every later value.
    /// </summary>
    Reach,
    Traffic,
    VideoViews,
    LeadGeneration,
    CommunityInteraction,
    AppPromotion,
    WebsiteConversions,
    ProductSales
}
