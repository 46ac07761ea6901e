using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Yard decisions made in the persona of the given yardmaster against a snapshot of yard state.
/// </summary>
public interface IYardmasterNpcService
{
    Task<YardDecisionResult> EvaluateYardAsync(
        NpcPersona yardmaster,
        YardContext yard,
        CancellationToken cancellationToken = default);

    Task<TrackAssignmentResult> AssignReceivingTrackAsync(
        NpcPersona yardmaster,
        InboundTrainInfo train,
        YardContext yard,
        CancellationToken cancellationToken = default);

    Task<SwitchlistResult> GenerateSwitchlistAsync(
        NpcPersona yardmaster,
        SwitchlistRequest request,
        YardContext yard,
        CancellationToken cancellationToken = default);

    Task<NpcResponseResult> CoordinateWithRoadCrewAsync(
        NpcPersona yardmaster,
        string trainSymbol,
        string crewMessage,
        YardContext yard,
        CancellationToken cancellationToken = default);

    Task<YardInventoryReport> GetYardInventoryAsync(
        NpcPersona yardmaster,
        YardContext yard,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The tool set depends on the railroad era passed in.
    /// </summary>
    IReadOnlyList<YardmasterTool> GetAvailableTools(RailroadEra era);
}

#region Result Types

/// <summary>
/// Confidence is a double; its range is set by implementations. Actions and quick actions may be
/// null rather than empty.
/// </summary>
public sealed record YardDecisionResult(
    string Content,
    double Confidence,
    YardAlertLevel AlertLevel = YardAlertLevel.Normal,
    IReadOnlyList<string>? RecommendedActions = null,
    IReadOnlyList<YardmasterQuickAction>? QuickActions = null);

/// <summary>
/// AssignedTrack is an int track number, matching the int keys of YardInventoryReport.TrackDetails.
/// </summary>
public sealed record TrackAssignmentResult(
    string Content,
    int AssignedTrack,
    InboundTrainInfo Train,
    DateTimeOffset AssignedAt,
    IReadOnlyList<YardmasterQuickAction>? QuickActions = null);

public sealed record SwitchlistResult(
    string Content,
    YardSwitchlist Switchlist,
    int EstimatedMinutes,
    IReadOnlyList<YardmasterQuickAction>? QuickActions = null);

/// <summary>
/// TrackDetails is keyed by track number. Counts are reported separately from TrackDetails, so
/// implementations keep them consistent.
/// </summary>
public sealed record YardInventoryReport(
    string Content,
    int TotalCapacity,
    int OccupiedTracks,
    int ConsistsStaged,
    int CarsOnPremises,
    int AvailableForClassification,
    int AvailableForStaging,
    bool PullableTrackAvailable,
    IReadOnlyDictionary<int, TrackStatus> TrackDetails,
    IReadOnlyList<YardAlert> Alerts,
    IReadOnlyList<YardmasterQuickAction>? QuickActions = null);

#endregion

#region Enums

/// <summary>
/// Members are listed in the order an inbound train moves through the yard; stored ordinal values
/// depend on this order.
/// </summary>
public enum InboundStatus
{
    Expected,
    Approaching,
    Arriving,
    OnReceivingTrack,
    BeingClassified,
    Classified,
}

/// <summary>
/// Members follow the departure sequence. Inserting a member shifts the values of the members after
/// it.
/// </summary>
public enum OutboundStatus
{
    Building,
    ReadyForInspection,
    InspectionComplete,
    PowerAssigned,
    BrakeTested,
    ReadyToDeparture,
    Departed,
}

/// <summary>
/// Role of a track within a yard.
/// </summary>
public enum YardTrackType
{
    Receiving,
    Classification,
    Departure,
    Rip,
    Engine,
    Caboose,
    Industry,
    Mainline,
    Runaround,
    Lead,
}

#endregion
