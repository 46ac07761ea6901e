using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for managing Train Master NPCs who manage train operations for specific Divisions.
/// Train Masters handle crew dispatch, train preparation, delay management, and division coordination.
/// </summary>
public interface ITrainMasterNpcService
{
    /// <summary>
    /// Evaluates the current state of a Division and recommends operational actions.
    /// May recommend calling crews, preparing trains, or modifying schedules.
    /// </summary>
    Task<TrainMasterDecisionResult> EvaluateDivisionAsync(
        NpcPersona trainMaster,
        DivisionOperatingContext division,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Handles crew management requests (calling crews, addressing issues).
    /// </summary>
    Task<CrewCallResult> CallCrewAsync(
        NpcPersona trainMaster,
        CrewCallRequest request,
        DivisionOperatingContext division,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Manages train lineup and consist preparation.
    /// </summary>
    Task<TrainLineupResult> BuildLineupAsync(
        NpcPersona trainMaster,
        DivisionOperatingContext division,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Handles delay management and contingency planning.
    /// </summary>
    Task<DelayManagementResult> ManageDelayAsync(
        NpcPersona trainMaster,
        DelayReport delay,
        DivisionOperatingContext division,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Responds to an out-of-band communication from the player or Dispatcher NPC.
    /// </summary>
    Task<NpcResponseResult> HandleMessageAsync(
        NpcPersona trainMaster,
        string message,
        DivisionOperatingContext division,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the current playbook of tools available for an era.
    /// </summary>
    IReadOnlyList<TrainMasterTool> GetAvailableTools(RailroadEra era);
}
