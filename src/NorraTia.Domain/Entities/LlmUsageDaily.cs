/*
 * Holds one day's language-model usage totals for one organization and one model tier. The only
 * way to build one is Snapshot, which validates the figures. The result has no methods that change
 * it afterwards, so a new snapshot is built to record different figures.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// LLM usage aggregate by tier for a single calendar day.
/// One row per (tenant, day, tier) — snapshot of inference usage.
/// </summary>
public class LlmUsageDaily : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public DateOnly UsageDate { get; private set; }
    public NpcModelTier Tier { get; private set; }
    public long InputTokens { get; private set; }
    public long OutputTokens { get; private set; }
    /// <summary>
    /// Cost is kept as a whole number of micro-cents in a long, so summing daily rows needs no
    /// decimal rounding.
    /// </summary>
    public long CostMicroCents { get; private set; }
    public int SessionCount { get; private set; }
    public int PersonaCount { get; private set; }

    // EF Core requires a parameterless constructor
    private LlmUsageDaily() { }

    /// <summary>
    /// Rejects an empty organization and any negative token, cost, session or persona count, while
    /// zero passes everywhere. Nothing here prevents two rows for the same organization, day and
    /// tier.
    /// </summary>
    public static LlmUsageDaily Snapshot(
        Guid organizationId,
        DateOnly usageDate,
        NpcModelTier tier,
        long inputTokens,
        long outputTokens,
        long costMicroCents,
        int sessionCount,
        int personaCount,
        string? createdBy = null)
    {
        if (organizationId == Guid.Empty)
            throw new ArgumentException("OrganizationId is required", nameof(organizationId));
        if (inputTokens < 0) throw new ArgumentException("InputTokens must be non-negative", nameof(inputTokens));
        if (outputTokens < 0) throw new ArgumentException("OutputTokens must be non-negative", nameof(outputTokens));
        if (costMicroCents < 0) throw new ArgumentException("CostMicroCents must be non-negative", nameof(costMicroCents));
        if (sessionCount < 0) throw new ArgumentException("SessionCount must be non-negative", nameof(sessionCount));
        if (personaCount < 0) throw new ArgumentException("PersonaCount must be non-negative", nameof(personaCount));
        // The limit is tomorrow's UTC calendar date. If UTC today is day D, then D and D+1 pass
        // and D+2 throws. Dates in the past have no lower bound.
        if (usageDate > DateOnly.FromDateTime(DateTime.UtcNow.AddDays(1)))
            throw new ArgumentException("UsageDate cannot be more than one day in the future", nameof(usageDate));

        return new LlmUsageDaily
        {
            OrganizationId = organizationId,
            UsageDate = usageDate,
            Tier = tier,
            InputTokens = inputTokens,
            OutputTokens = outputTokens,
            CostMicroCents = costMicroCents,
            SessionCount = sessionCount,
            PersonaCount = personaCount,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy,
        };
    }
}
