using System;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Result of persisting Grok research data.
/// </summary>
public record ResearchPersistenceResult(
    int SourcesCreated,
    int FactsCreated,
    int PhotosCreated,
    int ProductionNotesCreated,
    int ReweighsIdentified,
    int TotalRecordsCreated
);

/// <summary>
/// Research cache status for an entity.
/// </summary>
public record ResearchCacheStatus(
    Guid EntityId,
    string EntityType,
    bool HasResearch,
    int SourceCount,
    int FactCount,
    int PhotoCount,
    DateTime? LastResearchedAt,
    bool IsCacheValid
);

/// <summary>
/// DTO for creating a research source.
/// </summary>
public record CreateResearchSourceDto(
    Guid EquipmentId,
    string EntityType,
    string? SourceName,
    string? SourceUrl,
    string? Author,
    DateTime? PublicationDate,
    string? SourceType,
    string CredibilityTier,
    int CredibilityScore,
    string? VerificationStatus,
    string? AccessType,
    string? ExcerptText
);

/// <summary>
/// DTO for creating a research fact.
/// </summary>
public record CreateResearchFactDto(
    Guid EquipmentId,
    Guid EraSourceId,
    string EntityType,
    string FactType,
    string? FactText,
    DateTime? EffectiveDate,
    DateTime? ExpirationDate,
    string? Confidence
);

/// <summary>
/// DTO for creating a research photo.
/// </summary>
public record CreateResearchPhotoDto(
    Guid EquipmentId,
    Guid? EraSourceId,
    string EntityType,
    string PhotoUrl,
    string? ThumbnailUrl,
    string? Caption,
    string? PhotoSource,
    DateTime? PhotoDate,
    string? Location,
    string? Photographer,
    int? HistoricalAccuracyScore,
    string? PaintScheme
);
