/*
 * Enumerates Pinterest campaign objectives, with Awareness as the default 0 member.
 */
namespace NorraTia.Application.Interfaces.Dpp;

public enum PinterestCampaignObjective
{
    Awareness,
    Consideration,
    Conversions,
    CatalogSales,
    VideoViews
}
