/*
 * Contract for yardmaster NPC work. Every async operation takes the yardmaster persona and the
 * current YardContext and returns its own result type. The crew call also takes a train symbol and
 * a message. Tool listing is synchronous and depends only on the era.
 */
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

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
    /// Depends only on the era: it takes no persona or yard, so its answer cannot vary with either.
    /// </summary>
    IReadOnlyList<YardmasterTool> GetAvailableTools(RailroadEra era);
}

#region Result Types

#endregion

#region Enums

/// <summary>
/// Implicit numbering runs from Expected = 0 to Classified = 5, so a member inserted mid-list
/// shifts the value of every member after it.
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
/// Role of a track within a yard.
/// </summary>
public enum YardTrackType
{
    /// <summary>
    /// Receiving is 0 and Lead is 9, following declaration order.
    /// </summary>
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
