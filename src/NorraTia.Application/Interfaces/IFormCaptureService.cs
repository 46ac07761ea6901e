
namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for processing completed inventory sheet images.
/// Handles QR code detection, perspective correction, OCR extraction, and item matching.
/// </summary>
public interface IFormCaptureService
{
    /// <summary>
    /// Processes a captured inventory sheet image and extracts updated item details.
    /// Supports both freeform format (with QR code) and legacy Form 2119 format.
    /// </summary>
    /// <param name="request">The captured image and metadata</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Extracted data and matching results</returns>
    Task<FormCaptureResult> ProcessFormImageAsync(
        FormCaptureRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Processes multiple form images in batch.
    /// Useful for bulk scanning operations.
    /// </summary>
    /// <param name="request">Batch request with multiple images</param>
    /// <param name="progress">Optional progress reporter</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Results for all processed images</returns>
    Task<BatchFormCaptureResult> ProcessFormBatchAsync(
        BatchFormCaptureRequest request,
        IProgress<BatchProgressUpdate>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Detects and decodes QR code from an inventory sheet image.
    /// Can be used for quick scan-to-rename operations without full processing.
    /// </summary>
    /// <param name="imageData">Image data containing the QR code</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Decoded QR data or null if not found</returns>
    Task<QrDecodeResult?> DecodeFormQrAsync(
        byte[] imageData,
        CancellationToken cancellationToken = default);
}
