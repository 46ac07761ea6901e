using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// AI-driven dispatcher NPC service: territory-aware decisions, train orders, and era-appropriate tools.
/// </summary>
public interface IDispatcherNpcService
{
    /// <summary>
    /// Evaluate a dispatcher NPC's next operational decision for their territory.
    /// </summary>
    Task<DispatcherDecisionResult> EvaluateTerritoryAsync(
        NpcPersona dispatcher,
        DispatcherTerritoryContext territory,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Issue a train order to a specific train (meet, pass, right of track, stop).
    /// </summary>
    Task<TrainOrderResult> IssueTrainOrderAsync(
        NpcPersona dispatcher,
        TrainOrderRequest request,
        DispatcherTerritoryContext territory,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Arrange a meet/pass plan between two trains with a specific meeting point.
    /// </summary>
    Task<MeetPassResult> ArrangeMeetPassAsync(
        NpcPersona dispatcher,
        string train1Symbol,
        string train2Symbol,
        DispatcherTerritoryContext territory,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Handle an emergency report from a crew member.
    /// </summary>
    Task<EmergencyResponseResult> HandleEmergencyAsync(
        NpcPersona dispatcher,
        EmergencyReport emergency,
        DispatcherTerritoryContext territory,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Respond to an arbitrary message from the student playing a train crew.
    /// The dispatcher responds in character, within their territory.
    /// </summary>
    Task<NpcResponseResult> HandlePlayerRequestAsync(
        NpcPersona dispatcher,
        string playerTrainSymbol,
        string playerMessage,
        DispatcherTerritoryContext territory,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get the list of era-appropriate resources available to the dispatcher.
    /// </summary>
    IReadOnlyList<DispatcherTool> GetAvailableTools(RailroadEra era);
}
