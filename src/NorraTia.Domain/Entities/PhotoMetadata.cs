/*
 * Defines image metadata with optional dimensions, capture time, camera and GPS fields plus a
 * free-form EXIF map, and two domain events that each carry a photo id, an organization id and a
 * UTC timestamp taken when the event object is built.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public record PhotoMetadata
{
    public int? Width { get; init; }
    public int? Height { get; init; }
    public DateTime? DateTaken { get; init; }
    public string? CameraModel { get; init; }
    public double? Latitude { get; init; }
    public double? Longitude { get; init; }
    /// <summary>
    /// Starts as an empty dictionary, so callers can add entries without first checking for null.
    /// </summary>
    public Dictionary<string, object> ExifData { get; init; } = new();
}

public class PhotoUploadedEvent : IDomainEvent
{
    public Guid PhotoId { get; }
    public Guid OrganizationId { get; }
    public DateTime OccurredAt { get; }

    public PhotoUploadedEvent(Guid photoId, Guid organizationId)
    {
        PhotoId = photoId;
        OrganizationId = organizationId;
        OccurredAt = DateTime.UtcNow;
    }
}

public class PhotoDeletedEvent : IDomainEvent
{
    public Guid PhotoId { get; }
    public Guid OrganizationId { get; }
    public DateTime OccurredAt { get; }

    public PhotoDeletedEvent(Photo photo)
    {
        PhotoId = photo.Id;
        OrganizationId = photo.OrganizationId;
        OccurredAt = DateTime.UtcNow;
    }
}
