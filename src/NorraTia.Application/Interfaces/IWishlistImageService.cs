namespace NorraTia.Application.Interfaces;

/// <summary>
/// Interface for wishlist image capture and management service.
/// </summary>
public interface IWishlistImageService
{
    /// <summary>
    /// Capture an image from an external URL and local file storage.
    /// </summary>
    Task<ImageCaptureResult> CaptureImageFromUrlAsync(
        string externalUrl,
        Guid wishlistItemId,
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Process pending images in the capture queue (background job).
    /// </summary>
    Task<int> ProcessPendingImagesAsync(
        int batchSize = 10,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Refresh images that haven't been updated in the specified time.
    /// </summary>
    Task<int> RefreshStaleImagesAsync(
        TimeSpan maxAge,
        int batchSize = 10,
        CancellationToken cancellationToken = default);
}
