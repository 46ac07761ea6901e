using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Complete input context for a crew challenge question.
/// </summary>
public record CrewContext
{
    public Guid LayoutId { get; init; }
    public string TrainSymbol { get; init; } = string.Empty;
    public RailroadEra Era { get; init; }
    public DateTime GameTime { get; init; }
    /// <summary>
    /// Unlike the other strings here, Weather has no default and stays null unless set.
    /// </summary>
    public string Weather { get; init; }

    // Locomotive state
    public LocomotiveStatus Locomotive { get; init; } = new();

    // Train consist
    public TrainConsistInfo Consist { get; init; } = new();

    // Current position
    public CrewLocationInfo Location { get; init; } = new();

    // Active orders and restrictions
    public List<ActiveTrainOrder> ActiveOrders { get; init; } = new();
    public List<TrackRestriction> SpeedRestrictions { get; init; } = new();
    public List<SignalObservation> VisibleSignals { get; init; } = new();
    public List<CrewWaybill> Waybills { get; init; } = new();
    public List<CrewMemberInfo> CrewMembers { get; init; } = new();
}
