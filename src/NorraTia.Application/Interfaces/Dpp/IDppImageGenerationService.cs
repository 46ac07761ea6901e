using NorraTia.Application.DTOs.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// AI image generation and editing service.
/// Supports text-to-image, style transfer, resizing, and creative AI tools.
/// </summary>
public interface IDppImageGenerationService
{
    // ============================================================================
    // IMAGE GENERATION
    // ============================================================================

    /// <summary>
    /// Generate an image from a text prompt
    /// </summary>
    Task<DppGenerationJob> GenerateImageAsync(
        ImageGenerationRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Edit an existing image with a text prompt (inpainting/outpainting)
    /// </summary>
    Task<DppGenerationJob> EditImageAsync(
        Guid sourceAssetId,
        ImageEditRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Generate variations of an existing image
    /// </summary>
    Task<DppGenerationJob> VariationsAsync(
        Guid sourceAssetId,
        int count,
        CancellationToken ct = default);

    // ============================================================================
    // IMAGE PROCESSING
    // ============================================================================

    /// <summary>
    /// Smart crop an image to specific aspect ratio
    /// </summary>
    Task<DppAsset> SmartCropAsync(
        Guid assetId,
        SmartCropRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Remove background from an image
    /// </summary>
    Task<DppAsset> RemoveBackgroundAsync(
        Guid assetId,
        CancellationToken ct = default);

    /// <summary>
    /// Upscale an image
    /// </summary>
    Task<DppAsset> UpscaleAsync(
        Guid assetId,
        int targetWidth,
        int targetHeight,
        CancellationToken ct = default);

    /// <summary>
    /// Resize image for multiple platforms
    /// </summary>
    Task<List<DppAsset>> ResizeForPlatformsAsync(
        Guid assetId,
        List<DppPlatform> platforms,
        CancellationToken ct = default);

    // ============================================================================
    // JOB TRACKING
    // ============================================================================

    /// <summary>
    /// Get job status
    /// </summary>
    Task<DppGenerationJob?> GetJobAsync(Guid jobId, CancellationToken ct = default);
}
