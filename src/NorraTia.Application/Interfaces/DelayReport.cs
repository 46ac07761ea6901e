namespace NorraTia.Application.Interfaces;

/// <summary>
/// A reported delay affecting a train.
/// </summary>
public record DelayReport
{
    /// <summary>
    /// A plain string, so matching it to a lineup train depends on the symbol text being identical.
    /// </summary>
    public string TrainSymbol { get; init; } = string.Empty;
    public DelayCause Cause { get; init; }

    /// <summary>Estimated minutes the train will be late.</summary>
    public int EstimatedMinutes { get; init; }

    /// <summary>Where it happens (interchange, siding, location).</summary>
    public string Location { get; init; } = string.Empty;

    /// <summary>True once the crew can no longer legally finish without rest.</summary>
    public bool CrewWillOutlaw { get; init; }
}
