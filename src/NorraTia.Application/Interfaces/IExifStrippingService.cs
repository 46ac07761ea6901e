namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for stripping EXIF metadata from images to prevent privacy leaks
/// </summary>
public interface IExifStrippingService
{
    /// <summary>
    /// Strips all EXIF metadata from an image stream
    /// </summary>
    /// <param name="inputStream">Original image stream with EXIF data</param>
    /// <param name="preserveDateTaken">Whether to preserve DateTaken EXIF field</param>
    /// <returns>Clean image stream without EXIF metadata</returns>
    Task<Stream> StripExifDataAsync(Stream inputStream, bool preserveDateTaken = true);

    /// <summary>
    /// Check if an image contains sensitive EXIF data (GPS, camera info)
    /// </summary>
    /// <param name="imageStream">Image stream to check</param>
    /// <returns>True if sensitive EXIF data found</returns>
    bool ContainsSensitiveExifData(Stream imageStream);

    /// <summary>
    /// Strip only GPS data from image (for privacy while keeping other metadata)
    /// </summary>
    /// <param name="inputStream">Original image stream</param>
    /// <returns>Image stream with GPS data removed</returns>
    Task<Stream> StripGpsDataAsync(Stream inputStream);
}
