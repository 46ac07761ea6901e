using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for managing Tower Operator NPCs who control individual interlocking plants.
/// Tower Operators evaluate plant state, set routes, handle OS reports, and coordinate with the Dispatcher NPC.
/// </summary>
public interface ITowerOperatorNpcService
{
    /// <summary>
    /// Evaluates the current state of the interlocking plant and recommends actions.
    /// May recommend route setup, flag detected issues, or coordinate with the Dispatcher NPC.
    /// </summary>
    Task<TowerDecisionResult> EvaluatePlantAsync(
        NpcPersona towerOperator,
        InterlockingContext plant,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Processes a route request from the Dispatcher NPC.
    /// Validates the route, sets switches, and returns the result.
    /// </summary>
    Task<TowerRouteSetResult> SetRouteAsync(
        NpcPersona towerOperator,
        RouteRequest request,
        InterlockingContext plant,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Processes a train register (OS) report from the Block Operator NPC.
    /// </summary>
    Task<TrainRegisterResult> RecordOsReportAsync(
        NpcPersona towerOperator,
        OsReportRequest report,
        InterlockingContext plant,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Responds to an out-of-band communication from the Dispatcher NPC.
    /// Handles requests for route status, interlocking adjustments, and operational coordination.
    /// </summary>
    Task<NpcResponseResult> CoordinateWithDispatcherAsync(
        NpcPersona towerOperator,
        string message,
        InterlockingContext plant,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the current playbook of tools available for an era.
    /// Used to build the Tower Operator's system prompt.
    /// </summary>
    IReadOnlyList<TowerTool> GetAvailableTools(RailroadEra era);
}
