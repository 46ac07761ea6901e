using NorraTia.Application.Common.Models;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service interface for the SwitchmanNPC that handles yard work,
/// train makeup, and line switching operations.
/// </summary>
public interface ISwitchmanNpcService
{
    // Switchman-Specific Tools
    Task<SwitchMoveResult> ExecuteMoveAsync(
        NpcPersona switchman,
        GroundMoveRequest request,
        SwitchingContext context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// One call either couples or cuts, depending on the request.
    /// </summary>
    Task<CouplingResult> CoupleOrCutAsync(
        NpcPersona switchman,
        CouplingRequest request,
        SwitchingContext context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Moves the named switch to the given position.
    /// </summary>
    Task<HandSwitchResult> LineSwitchAsync(
        NpcPersona switchman,
        string switchId,
        SwitchPosition targetPosition,
        SwitchingContext context,
        CancellationToken cancellationToken = default);

    // General Interaction
    Task<NpcResponseResult> AcknowledgeInstructionAsync(
        NpcPersona switchman,
        string instruction,
        SwitchingContext context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get available tools/actions for SwitchmanNPC based on era
    /// </summary>
    IReadOnlyList<SwitchmanTool> GetAvailableTools(RailroadEra era);
}
