/*
 * Declares how prototype research is stored. PersistGrokResultAsync takes a whole Grok result for
 * one equipment Guid and reports counts per record kind, while the Create methods each add a
 * single source, fact or photo and return its new Guid.
 */
using System.Threading;
using System.Threading.Tasks;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for persisting prototype research data to the database.
/// </summary>
public interface IResearchPersistenceService
{
    Task<ResearchPersistenceResult> PersistGrokResultAsync(
        Guid equipmentId,
        Services.PrototypeResearch.GrokEquipmentResult result,
        string entityType = "Equipment",
        CancellationToken cancellationToken = default);

    Task<Guid> CreateSourceAsync(CreateResearchSourceDto dto, CancellationToken cancellationToken = default);
    /// <summary>
    /// CreateResearchFactDto requires an EraSourceId while the photo DTO leaves it nullable, so a
    /// fact always needs a source Guid, such as one returned by CreateSourceAsync.
    /// </summary>
    Task<Guid> CreateFactAsync(CreateResearchFactDto dto, CancellationToken cancellationToken = default);
    Task<Guid> CreatePhotoAsync(CreateResearchPhotoDto dto, CancellationToken cancellationToken = default);
    Task UpdateEquipmentResearchTrackingAsync(Guid equipmentId, int sourceCount, CancellationToken cancellationToken = default);
    Task<ResearchCacheStatus> GetResearchCacheStatusAsync(Guid equipmentId, string entityType = "Equipment", CancellationToken cancellationToken = default);
}
