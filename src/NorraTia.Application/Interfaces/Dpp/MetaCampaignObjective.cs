/*
 * Enumerates Meta campaign objectives, with OutcomeAwareness as the default 0 member.
 */
namespace NorraTia.Application.Interfaces.Dpp;

public enum MetaCampaignObjective
{
    OutcomeAwareness,
    OutcomeTraffic,
    OutcomeEngagement,
    OutcomeLeads,
    OutcomeAppPromotion,
    OutcomeSales
}
