/*
 * Describes one stored photo of an entity for reading: where it is stored, its file details and
 * its place among the entity's photos. It also records who uploaded it, the outcome of its vision
 * analysis and its camera settings. Metadata starts as a new PhotoMetadata, so it is not null on a
 * fresh instance.
 */
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Photos;

/// <summary>
/// A photo of an entity, with its storage URLs and the state of its vision analysis.
/// </summary>
public class PhotoDto
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid EntityId { get; set; }
    public string EntityType { get; set; } = string.Empty;
    public string StorageUrl { get; set; } = string.Empty;
    public string? ThumbnailUrl { get; set; }
    public string CdnUrl { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public PhotoPosition Position { get; set; }
    public int DisplayOrder { get; set; }
    public string? Caption { get; set; }
    public bool IsPrimary { get; set; }
    public PhotoMetadata Metadata { get; set; } = new();
    public Guid UploadedById { get; set; }
    public string UploadedByName { get; set; } = string.Empty;
    public VisionProcessingStatus VisionStatus { get; set; }
    public bool RequiresReview { get; set; }
    /// <summary>
    /// The analysis log id, summary, confidence and completion time are all nullable and can be
    /// absent whatever VisionStatus holds.
    /// </summary>
    public Guid? VisionAnalysisLogId { get; set; }
    public string? AiAnalysisSummary { get; set; }
    public decimal? AiConfidence { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public DateTime? AnalysisCompletedAt { get; set; }
    /// <summary>
    /// The camera fields are each nullable. ShutterSpeed is a string, while the other camera fields
    /// are numeric.
    /// </summary>
    public string? LensModel { get; set; }
    public decimal? Aperture { get; set; }
    public string? ShutterSpeed { get; set; }
    public int? ISO { get; set; }
    public decimal? FocalLength { get; set; }
}
