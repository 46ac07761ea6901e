/*
 * UploadPhotoDto carries the raw bytes and descriptive fields of one upload. PhotoListDto is a
 * trimmed view used for listing photos.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Photos;

/// <summary>
/// A photo file to upload for an entity.
/// </summary>
public class UploadPhotoDto
{
    public Guid EntityId { get; set; }
    public string EntityType { get; set; } = string.Empty;
    /// <summary>
    /// FileData starts as an empty array rather than null, and nothing here rejects an empty
    /// upload.
    /// </summary>
    public byte[] FileData { get; set; } = [];
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public PhotoPosition Position { get; set; }
    public int DisplayOrder { get; set; }
    public string? Caption { get; set; }
    /// <summary>
    /// An upload counts as Manual unless the caller sets another source.
    /// </summary>
    public PhotoUploadSource UploadSource { get; set; } = PhotoUploadSource.Manual;
}

/// <summary>
/// A photo of an entity as listed, primary first.
/// </summary>
public class PhotoListDto
{
    public Guid Id { get; set; }
    public string StorageUrl { get; set; } = string.Empty;
    public string? ThumbnailUrl { get; set; }
    public string FileName { get; set; } = string.Empty;
    public PhotoPosition Position { get; set; }
    public bool IsPrimary { get; set; }
    public DateTime CreatedAt { get; set; }
    public VisionProcessingStatus VisionStatus { get; set; }
    public bool RequiresReview { get; set; }
}
