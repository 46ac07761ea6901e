using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand.Engineering;

/// <summary>
/// Track Quality Index of one state for one inspection cycle. The VP Engineering dashboard
/// averages each state's newest cycle.
/// </summary>
public class StateTqiScore : BaseEntity, ITenantEntity
{
    public string State { get; private set; } = string.Empty;
    public DateTime CycleStart { get; private set; }

    /// <summary>TQI 0-100. Null while the cycle has no score.</summary>
    public decimal? TqiScore { get; private set; }

    public Guid OrganizationId { get; set; }

    private StateTqiScore() { }

    /// <summary>State is trimmed and must be non-blank.</summary>
    public static StateTqiScore Create(Guid organizationId, string state, DateTime cycleStart, decimal? tqiScore)
    {
        if (string.IsNullOrWhiteSpace(state)) throw new ArgumentException("State is required", nameof(state));

        return new StateTqiScore
        {
            OrganizationId = organizationId,
            State = state.Trim(),
            CycleStart = cycleStart,
            TqiScore = tqiScore,
            CreatedAt = DateTime.UtcNow
        };
    }
}
