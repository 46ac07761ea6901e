/*
 * Enumerates Reddit campaign objectives, with BrandAwarenessAndReach as the default 0 member.
 */
namespace NorraTia.Application.Interfaces.Dpp;

public enum RedditCampaignObjective
{
    BrandAwarenessAndReach,
    Traffic,
    Conversions,
    VideoViews,
    AppInstalls,
    CatalogSales
}
