/*
 * Defines the tools that supportive NPCs expose, grouped by conductor, mechanic and police roles,
 * plus a general message handler. Each role tool takes the acting NpcPersona and a role-specific
 * context type (InspectionContext, MechanicContext or PoliceContext). GetAvailableTools is the
 * only synchronous member and selects tools by role and era.
 */
using NorraTia.Application.Common.Models;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Base service interface for NPCs that are willing to assist contextual tasks
/// (supportive NPCs).
/// </summary>
public interface ISupportNpcService
{
    // Conductor-Specific Tools
    Task<NpcCarInspectionResult> InspectTrainAsync(
        NpcPersona inspector,
        InspectionContext context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Inspects one car described by an NpcCarInspectionRequest, whereas InspectTrainAsync takes no
    /// per-car request, only the context.
    /// </summary>
    Task<NpcCarDefectReport> InspectCarAsync(
        NpcPersona inspector,
        NpcCarInspectionRequest car,
        InspectionContext context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The apply flag selects which direction the flag change goes, so setting and clearing share
    /// this one call.
    /// </summary>
    Task<NpcResponseResult> SetBlueFlagAsync(
        NpcPersona inspector,
        string trackId,
        bool apply,
        InspectionContext context,
        CancellationToken cancellationToken = default);

    // Mechanic-Specific Tools
    Task<DiagnosticResult> DiagnoseLocomotiveAsync(
        NpcPersona mechanic,
        LocomotiveDiagnosticRequest request,
        MechanicContext context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a RepairRequest, unlike PerformMaintenanceCheckAsync, which works from the context
    /// alone.
    /// </summary>
    Task<RepairResult> PerformRepairAsync(
        NpcPersona mechanic,
        RepairRequest request,
        MechanicContext context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Needs no request object; the MechanicContext is the only input besides the persona.
    /// </summary>
    Task<MaintenanceCheckResult> PerformMaintenanceCheckAsync(
        NpcPersona mechanic,
        MechanicContext context,
        CancellationToken cancellationToken = default);

    // Police-Specific Tools
    Task<SecurityResponseResult> RespondToIncidentAsync(
        NpcPersona officer,
        SecurityIncident incident,
        PoliceContext context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes no incident, unlike RespondToIncidentAsync, so only the PoliceContext drives the
    /// patrol.
    /// </summary>
    Task<PatrolReport> PerformPatrolAsync(
        NpcPersona officer,
        PoliceContext context,
        CancellationToken cancellationToken = default);

    // General NPC Interaction
    Task<NpcResponseResult> HandlePlayerMessageAsync(
        NpcPersona supportNpc,
        string playerMessage,
        string situationContext,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get available tools/actions for this NPC role
    /// </summary>
    IReadOnlyList<SupportTool> GetAvailableTools(NpcRole role, RailroadEra era);
}
