/*
 * Enumerates LinkedIn campaign types and objectives. No member has an explicit value, so each
 * takes its declaration position from 0, and reordering changes those numbers.
 */
namespace NorraTia.Application.Interfaces.Dpp;

public enum LinkedInCampaignType
{
    SponsoredContent,
    MessageAds,
    ConversationAds,
    TextAds,
    DynamicAds
}

public enum LinkedInCampaignObjective
{
    BrandAwareness,
    WebsiteVisits,
    Engagement,
    VideoViews,
    LeadGeneration,
    WebsiteConversions,
    JobApplicants
}
