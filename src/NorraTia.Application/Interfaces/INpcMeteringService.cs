using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// NPC metering service interface
/// Handles subscription tier enforcement, usage limits, and credit billing for NPC interactions
/// </summary>
public interface INpcMeteringService
{
    /// <summary>
    /// Checks if an organization can use NPC interactions
    /// </summary>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="npcRole">NPC role (determines cost)</param>
    /// <param name="requestedTier">Requested model tier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Usage gate result with allowed tier and reason if blocked</returns>
    Task<NpcUsageGateResult> CheckUsageAllowedAsync(
        Guid organizationId,
        NpcRole npcRole,
        NpcModelTier requestedTier,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Records an NPC interaction for billing and analytics
    /// </summary>
    /// <param name="record">Interaction record with token usage</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task RecordInteractionAsync(
        NpcInteractionRecord record,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets usage stats for an organization
    /// </summary>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Usage statistics</returns>
    Task<NpcUsageStats> GetUsageStatsAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets max allowed model tier for subscription
    /// </summary>
    NpcModelTier GetMaxTierForSubscription(string subscriptionTier);

    /// <summary>
    /// Gets daily interaction limit for subscription
    /// </summary>
    int GetDailyInteractionLimit(string subscriptionTier);

    /// <summary>
    /// Gets monthly interaction limit for subscription
    /// </summary>
    int GetMonthlyInteractionLimit(string subscriptionTier);

    /// <summary>
    /// Gets credit cost for NPC role
    /// </summary>
    int GetCreditCost(NpcRole role);

    /// <summary>
    /// Gets operation code for NPC role
    /// </summary>
    string GetOperationCode(NpcRole role);

    /// <summary>
    /// Resets daily interaction counters for all organizations
    /// </summary>
    Task ResetDailyCountersAsync(CancellationToken cancellationToken = default);
}
