namespace NorraTia.Application.Interfaces;

/// <summary>
/// Request to call a crew for a train.
/// </summary>
public record CrewCallRequest
{
    /// <summary>Crew to call.</summary>
    public string CrewId { get; init; } = string.Empty;

    /// <summary>Train the crew is called to.</summary>
    public string TrainSymbol { get; init; } = string.Empty;

    /// <summary>Game-clock on-duty time for the call.</summary>
    public DateTime OnDutyTime { get; init; }
}
