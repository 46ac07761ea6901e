using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Operating department NPC service for Operating NPC roles
/// Handles division resource review, allocation, priority directives, and escalation rulings
/// Supports all Operating NPC roles: Operating Officer
/// </summary>
public interface IOperatingOfficerNpcService
{
    /// <summary>Evaluate overall division state and provide strategic directives</summary>
    Task<OperatingOfficerDecisionResult> ReviewDivisionAsync(NpcPersona officer, DivisionResourceContext division, CancellationToken cancellationToken = default);

    /// <summary>Allocate divisional resources (locomotives, crews, train slots) across operational priorities</summary>
    Task<ResourceAllocationResult> AllocateResourcesAsync(NpcPersona officer, ResourceAllocationRequest request, DivisionResourceContext division, CancellationToken cancellationToken = default);

    /// <summary>Set priority directives for specific operational objectives</summary>
    Task<PriorityDirectiveResult> SetPriorityDirectiveAsync(NpcPersona officer, OperatingObjective objective, DivisionResourceContext division, CancellationToken cancellationToken = default);

    /// <summary>Rule on escalations from subordinate NPCs or players</summary>
    Task<EscalationRulingResult> ResolveEscalationAsync(NpcPersona officer, EscalationItem escalation, DivisionResourceContext division, CancellationToken cancellationToken = default);

    /// <summary>Era-aware conversational response from the Operating Officer NPC</summary>
    Task<NpcResponseResult> HandleMessageAsync(NpcPersona officer, string message, DivisionResourceContext division, CancellationToken cancellationToken = default);

    /// <summary>List the operating desk tools allowed in the player's selected era</summary>
    IReadOnlyList<OperatingOfficerTool> GetAvailableTools(RailroadEra era);
}
