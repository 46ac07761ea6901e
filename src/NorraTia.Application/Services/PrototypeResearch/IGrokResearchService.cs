using NorraTia.Domain.Entities;

namespace NorraTia.Application.Services.PrototypeResearch;

/// <summary>
/// Service for interacting with xAI's Grok API to research prototype equipment, surviving
/// equipment, railroad details, and general railfan/modeling questions.
/// </summary>
public interface IGrokResearchService
{
    /// <summary>
    /// Researches equipment from a bare reporting mark + road number. Does NOT persist.
    /// </summary>
    Task<GrokEquipmentResult> ResearchEquipmentAsync(string reportingMark, string roadNumber, string? equipmentType = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Researches equipment from a full <see cref="EquipmentIdentification"/>. Does NOT persist.
    /// </summary>
    Task<GrokEquipmentResult> ResearchEquipmentAsync(EquipmentIdentification identification, CancellationToken cancellationToken = default);

    /// <summary>
    /// Researches from a bare mark + road number, then persists the result onto
    /// the supplied equipment.
    /// </summary>
    Task<GrokEquipmentResult> ResearchAndPersistEquipmentAsync(Guid equipmentId, string reportingMark, string roadNumber, string? equipmentType = null, string entityType = "Equipment", CancellationToken cancellationToken = default);

    /// <summary>
    /// Researches from a full <see cref="EquipmentIdentification"/>, then persists the
    /// result onto the supplied equipment.
    /// </summary>
    Task<GrokEquipmentResult> ResearchAndPersistEquipmentAsync(Guid equipmentId, EquipmentIdentification identification, string entityType = "Equipment", CancellationToken cancellationToken = default);

    /// <summary>
    /// Researches surviving equipment for a reporting mark.
    /// </summary>
    Task<GrokSurvivorsResult> ResearchSurvivingEquipmentAsync(string reportingMark, string? equipmentType = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Researches a railroad by reporting mark/name.
    /// </summary>
    Task<GrokRailroadResult> ResearchRailroadAsync(string reportingMark, CancellationToken cancellationToken = default);

    /// <summary>
    /// Free-form research question.
    /// </summary>
    Task<GrokGeneralResult> ResearchAsync(string query, CancellationToken cancellationToken = default);

    /// <summary>
    /// Generates a concise summary over the supplied facts for an entity.
    /// </summary>
    Task<GrokSummaryResult> GenerateSummaryAsync(string entityType, Guid entityId, string entityName, IEnumerable<string> facts, CancellationToken cancellationToken = default);
}
