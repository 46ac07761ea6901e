using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services.Npc;

/// <summary>
/// Implementation of NPC usage metering, credit gating, and cost attribution.
/// Enforces subscription-tier interaction limits and tracks per-organization NPC consumption
/// using in-memory counters.
/// </summary>
public class NpcMeteringService : INpcMeteringService
{
    private readonly ILogger<NpcMeteringService> _logger;
    private readonly ConcurrentDictionary<Guid, OrganizationNpcUsage> _usageData = new();

    public NpcMeteringService(ILogger<NpcMeteringService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Check if an organization can use an NPC at the requested tier.
    /// Evaluates subscription tier and daily/monthly usage.
    /// </summary>
    public Task<NpcUsageGateResult> CheckUsageAllowedAsync(Guid organizationId, NpcRole npcRole, NpcModelTier requestedTier, CancellationToken cancellationToken = default)
    {
        // Every read path creates an entry for an unseen organization, so merely checking usage
        // registers it with the "starter" tier and 250 credits.
        var usage = _usageData.GetOrAdd(organizationId, _ => new OrganizationNpcUsage());
        var subscriptionTier = usage.SubscriptionTier;

        // Check 1: Subscription tier allows this model tier
        var maxTier = GetMaxTierForSubscription(subscriptionTier);
        // The tier enum is compared by its ordinal value, so Economy < Standard < Premium must
        // stay declared in that order for this gate to hold.
        if (requestedTier > maxTier)
        {
            return Task.FromResult(NpcUsageGateResult.Deny(
                $"Subscription tier '{subscriptionTier}' only allows up to {maxTier} NPC models. " +
                $"Requested: {requestedTier}. Upgrade to access higher-tier NPCs."));
        }

        // Check 2: Daily interaction limit
        var dailyLimit = GetDailyInteractionLimit(subscriptionTier);
        // Reads the counters without the lock used by RecordInteractionAsync, so two concurrent
        // checks can both pass when one slot is left.
        if (usage.DailyInteractions >= dailyLimit)
        {
            return Task.FromResult(NpcUsageGateResult.Deny(
                $"Daily NPC interaction limit reached ({dailyLimit}). Resets at midnight UTC."));
        }

        // Check 3: Monthly interaction limit
        var monthlyLimit = GetMonthlyInteractionLimit(subscriptionTier);
        // The daily check runs first, so when both limits are hit the caller sees the daily
        // message.
        if (usage.MonthlyInteractions >= monthlyLimit)
        {
            return Task.FromResult(NpcUsageGateResult.Deny(
                $"Monthly NPC interaction limit reached ({monthlyLimit}). Resets at billing cycle."));
        }

        // Credit cost for this role
        var creditCost = GetCreditCost(npcRole);
        // Credits are reported here but never compared with the cost, so an organization with zero
        // credits is still allowed. For enterprise both remaining values start at int.MaxValue
        // minus the count.
        return Task.FromResult(NpcUsageGateResult.Allow(
            tier: requestedTier > maxTier ? maxTier : requestedTier,
            creditsRequired: creditCost,
            creditsAvailable: usage.CreditsAvailable,
            dailyRemaining: dailyLimit - usage.DailyInteractions,
            monthlyRemaining: monthlyLimit - usage.MonthlyInteractions));
    }

    /// <summary>
    /// Record a completed NPC interaction for billing and analytics.
    /// Updates per-org daily/monthly counters and cost tracking.
    /// </summary>
    public Task RecordInteractionAsync(NpcInteractionRecord record, CancellationToken cancellationToken = default)
    {
        var usage = _usageData.GetOrAdd(record.OrganizationId, _ => new OrganizationNpcUsage());

        // The per-organization object is the lock, guarding the counters and the plain
        // Dictionary/List members, which are not thread-safe.
        lock (usage)
        {
            usage.DailyInteractions++;
            usage.MonthlyInteractions++;
            // Int sums; a long-lived organization with enough tokens would wrap TotalTokensUsed
            // past int.MaxValue.
            usage.TotalTokensUsed += record.InputTokens + record.OutputTokens;
            usage.TotalCreditsCharged += record.CreditsCharged;
            usage.TotalEstimatedCostUsd += record.EstimatedCostUsd;

            var roleKey = record.Role.ToString();
            // GetValueOrDefault yields 0 for a first-seen role, so the first interaction stores 1.
            usage.InteractionsByRole[roleKey] = usage.InteractionsByRole.GetValueOrDefault(roleKey) + 1;
            usage.CreditsByRole[roleKey] = usage.CreditsByRole.GetValueOrDefault(roleKey) + record.CreditsCharged;
            // Every record is kept for the life of the process and nothing here trims it, so
            // memory grows with traffic.
            usage.Interactions.Add(record);
        }

        _logger.LogDebug("NPC interaction recorded: Org={OrgId}, Role={Role}, Tokens={Tokens}, Credits={Credits}",
            record.OrganizationId, record.Role, record.InputTokens + record.OutputTokens, record.CreditsCharged);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Get aggregated NPC usage statistics for an organization.
    /// </summary>
    public Task<NpcUsageStats> GetUsageStatsAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        var usage = _usageData.GetOrAdd(organizationId, _ => new OrganizationNpcUsage());
        // The tier is read before taking the lock, so a concurrent SetSubscriptionTier can leave
        // the limits and tier in these stats out of step.
        var subscriptionTier = usage.SubscriptionTier;

        NpcUsageStats stats;
        lock (usage)
        {
            // The role dictionaries are copied inside the lock so callers get a snapshot that
            // later recording cannot change.
            stats = new NpcUsageStats
            {
                OrganizationId = organizationId,
                SubscriptionTier = subscriptionTier,
                MaxAllowedTier = GetMaxTierForSubscription(subscriptionTier),
                DailyInteractions = usage.DailyInteractions,
                DailyLimit = GetDailyInteractionLimit(subscriptionTier),
                MonthlyInteractions = usage.MonthlyInteractions,
                MonthlyLimit = GetMonthlyInteractionLimit(subscriptionTier),
                TotalTokensUsed = usage.TotalTokensUsed,
                TotalCreditsCharged = usage.TotalCreditsCharged,
                TotalEstimatedCostUsd = usage.TotalEstimatedCostUsd,
                InteractionsByRole = new Dictionary<string, int>(usage.InteractionsByRole),
                CreditsByRole = new Dictionary<string, int>(usage.CreditsByRole)
            };
        }

        return Task.FromResult(stats);
    }

    /// <summary>
    /// Determines the maximum NPC model tier allowed for a given subscription tier.
    /// </summary>
    public NpcModelTier GetMaxTierForSubscription(string subscriptionTier) => subscriptionTier.ToLowerInvariant() switch
    {
        "starter" or "free" => NpcModelTier.Economy,
        "hobbyist" or "collector" => NpcModelTier.Economy,
        "family" => NpcModelTier.Standard,
        "pro" => NpcModelTier.Standard,
        "club" => NpcModelTier.Premium,
        "museum" => NpcModelTier.Premium,
        "enterprise" => NpcModelTier.Premium,
        _ => NpcModelTier.Economy
    };

    /// <summary>
    /// Daily interaction limits per subscription tier.
    /// Prevents abuse and ensures fair usage distribution.
    /// </summary>
    public int GetDailyInteractionLimit(string subscriptionTier) => subscriptionTier.ToLowerInvariant() switch
    {
        "starter" or "free" => 10,
        "hobbyist" or "collector" => 25,
        "family" => 100,
        "pro" => 250,
        "club" => 500,
        "museum" => 1_000,
        "enterprise" => int.MaxValue,
        _ => 10
    };

    /// <summary>
    /// Monthly interaction limits per subscription tier.
    /// </summary>
    public int GetMonthlyInteractionLimit(string subscriptionTier) => subscriptionTier.ToLowerInvariant() switch
    {
        "starter" or "free" => 100,
        "hobbyist" or "collector" => 500,
        "family" => 2_500,
        "pro" => 8_000,
        "club" => 15_000,
        "museum" => 50_000,
        "enterprise" => int.MaxValue,
        _ => 100
    };

    /// <summary>
    /// Credit cost per NPC interaction based on role.
    /// Higher-value roles (Dispatcher, Yardmaster) cost more than quick responses.
    /// </summary>
    public int GetCreditCost(NpcRole role) => role switch
    {
        NpcRole.Dispatcher => 10,       // Full operations command — highest cost
        NpcRole.Yardmaster => 5,        // Yard operations — medium cost
        NpcRole.GuardianLead or NpcRole.GuardianBrakeman or NpcRole.GuardianConductor => 5,  // Multi-agent crew
        NpcRole.InspectorTom or NpcRole.ClerkMaria or NpcRole.HistorianWilly => 2,           // Support roles — lower cost
        NpcRole.GreenbookCarter => 2,
        NpcRole.CollectorCassie or NpcRole.WhistleDot => 3,
        NpcRole.CollectorCourse => 2,
        _ => 2
    };

    /// <summary>
    /// Maps an NPC role to its operation code.
    /// </summary>
    public string GetOperationCode(NpcRole role) => role switch
    {
        NpcRole.Dispatcher => "NPC_DISPATCHER",
        NpcRole.Yardmaster => "NPC_YARDMASTER",
        NpcRole.GuardianLead or NpcRole.GuardianBrakeman or NpcRole.GuardianConductor => "NPC_CREW",
        NpcRole.InspectorTom or NpcRole.ClerkMaria or NpcRole.HistorianWilly => "NPC_SUPPORT",
        _ => "NPC_MESSAGE"
    };

    /// <summary>
    /// Reset daily interaction counters (called at midnight UTC).
    /// </summary>
    public Task ResetDailyCountersAsync(CancellationToken cancellationToken = default)
    {
        // Only the daily count is cleared; monthly counts are never reset in this class.
        foreach (var kvp in _usageData)
        {
            lock (kvp.Value)
            {
                kvp.Value.DailyInteractions = 0;
            }
        }
        // Count is read after the loop, so organizations added during the reset are included in
        // the number logged.
        _logger.LogInformation("Reset daily NPC interaction counters for {Count} organizations", _usageData.Count);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Set the subscription tier for an organization (called from subscription service).
    /// </summary>
    internal void SetSubscriptionTier(Guid organizationId, string tier)
    {
        var usage = _usageData.GetOrAdd(organizationId, _ => new OrganizationNpcUsage());
        // Written without the lock; the string is matched case-insensitively by the limit lookups,
        // and unknown names get the lowest limits.
        usage.SubscriptionTier = tier;
    }

    /// <summary>
    /// Set credit balance for an organization (called from billing service).
    /// </summary>
    internal void SetCreditsAvailable(Guid organizationId, int credits)
    {
        var usage = _usageData.GetOrAdd(organizationId, _ => new OrganizationNpcUsage());
        usage.CreditsAvailable = credits;
    }

    /// <summary>
    /// Internal mutable usage tracking per organization.
    /// </summary>
    private class OrganizationNpcUsage
    {
        /// <summary>
        /// The tier names here are plain strings, separate from the SubscriptionTier enum used by
        /// NpcModelRouter, so the two can disagree.
        /// </summary>
        public string SubscriptionTier { get; set; } = "starter";
        public int CreditsAvailable { get; set; } = 250; // Starter default
        public int DailyInteractions { get; set; }
        public int MonthlyInteractions { get; set; }
        public int TotalTokensUsed { get; set; }
        public int TotalCreditsCharged { get; set; }
        public decimal TotalEstimatedCostUsd { get; set; }
        public Dictionary<string, int> InteractionsByRole { get; } = new();
        public Dictionary<string, int> CreditsByRole { get; } = new();
        public List<NpcInteractionRecord> Interactions { get; } = new();
    }
}
