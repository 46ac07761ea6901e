using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Mechanical department NPC service interface
/// Handles defect classification, shop queue prioritization, and maintenance operations
/// Supports all Mechanical NPC roles: Mechanical Officer, Car Foreman, Master Mechanic, Car Inspector, AAR Interchange Clerk
/// </summary>
public interface IMechanicalNpcService
{
    // ══════════════════════════════════════════════════════════
    // Mechanical Officer core methods
    // ══════════════════════════════════════════════════════════

    /// <summary>Evaluate overall mechanical desk state and issue situational commands</summary>
    Task<MechanicalDecisionResult> EvaluateDeskAsync(NpcPersona officer, MechanicalDeskContext desk, CancellationToken cancellationToken = default);

    /// <summary>Classify a reported defect and recommend outbound / bad-order / destroyed disposition</summary>
    Task<BadOrderDispositionResult> ClassifyDefectAsync(NpcPersona officer, DefectReport defect, MechanicalDeskContext desk, CancellationToken cancellationToken = default);

    /// <summary>Reprioritize the shop queue when capacity, rushes, or interchange conditions change</summary>
    Task<ShopQueueResult> PrioritizeShopQueueAsync(NpcPersona officer, MechanicalDeskContext desk, CancellationToken cancellationToken = default);

    /// <summary>Evaluate a request to release equipment back to service</summary>
    Task<ReleaseToServiceResult> ReleaseToServiceAsync(NpcPersona officer, ReleaseRequest request, MechanicalDeskContext desk, CancellationToken cancellationToken = default);

    /// <summary>Era-aware conversational response from the Mechanical Officer NPC</summary>
    Task<NpcResponseResult> HandleMessageAsync(NpcPersona officer, string message, MechanicalDeskContext desk, CancellationToken cancellationToken = default);

    /// <summary>List the mechanical desk tools allowed in the player's selected era</summary>
    IReadOnlyList<MechanicalTool> GetAvailableTools(RailroadEra era);
}
