/*
 * Enumerates ad-set optimization goals. An unset value reads as LinkClicks, the 0 member.
 */
namespace NorraTia.Application.Interfaces.Dpp;

public enum MetaOptimizationGoal
{
    LinkClicks,
    LandingPageViews,
    Impressions,
    Reach,
    PostEngagement,
    ThruPlay,
    Conversions,
    LeadGeneration,
    AppInstalls,
    Messages
}
