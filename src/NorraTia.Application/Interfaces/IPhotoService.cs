using NorraTia.Application.DTOs.Photos;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Uploads photos to external storage and records metadata.
/// </summary>
public interface IPhotoService
{
    /// <summary>
    /// Uploads the file, records its metadata and returns the stored photo.
    /// </summary>
    Task<PhotoDto> UploadAsync(UploadPhotoDto dto, CancellationToken ct = default);

    Task<bool> DeleteAsync(Guid photoId, CancellationToken ct = default);

    /// <summary>
    /// Photos are attached by entity id together with an entity type string.
    /// </summary>
    Task<IReadOnlyList<PhotoListDto>> GetForEntityAsync(Guid entityId, string entityType, CancellationToken ct = default);
}
