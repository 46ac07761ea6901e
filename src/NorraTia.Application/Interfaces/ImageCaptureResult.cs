/*
 * Holds the outcome of an image capture; the static factories set Success together with either the
 * cached and original URLs or an error message.
 */
namespace NorraTia.Application.Interfaces;

/// <summary>
/// Result of an image capture attempt
/// </summary>
public class ImageCaptureResult
{
    public bool Success { get; set; }
    public string? CachedImageUrl { get; set; }
    public string? OriginalImageUrl { get; set; }
    public string? ErrorMessage { get; set; }

    public static ImageCaptureResult Succeeded(string cachedImageUrl, string? originalImageUrl) =>
        new() { Success = true, CachedImageUrl = cachedImageUrl, OriginalImageUrl = originalImageUrl };

    public static ImageCaptureResult Failed(string errorMessage) =>
        new() { Success = false, ErrorMessage = errorMessage };

    /// <summary>
    /// Also reports failure, so callers can tell it apart from Failed only by its fixed message.
    /// </summary>
    public static ImageCaptureResult NotAvailable() =>
        new() { Success = false, ErrorMessage = "No image found on page" };
}
