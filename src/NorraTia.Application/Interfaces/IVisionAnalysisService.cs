using NorraTia.Domain.Enums;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for analyzing rolling stock images using AI Vision models (OpenAI GPT-4o-mini).
/// Provides image analysis, metadata extraction, and code detection capabilities.
///
/// Expected prompt directory structure:
///   prompts/vision/
///     seed/
///       analysis.prompt.yaml    — default full analysis prompt
///     user/
///       analysis.prompt.yaml    — customized analysis prompt (takes precedence)
///     yaml_schema.md            — YAML prompt schema reference
/// </summary>
public interface IVisionAnalysisService
{
    /// <summary>
    /// Analyze a rolling stock image from a file stream using the default prompt.
    /// </summary>
    Task<VisionAnalysisResult> AnalyzeImageAsync(
        Stream imageStream,
        string fileName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Analyze a rolling stock image from byte array using the default prompt.
    /// </summary>
    Task<VisionAnalysisResult> AnalyzeImageAsync(
        byte[] imageData,
        string fileName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Analyze a rolling stock image from URL using the default prompt.
    /// </summary>
    Task<VisionAnalysisResult> AnalyzeImageUrlAsync(
        string imageUrl,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Analyze multiple images in batch using the default prompt.
    /// </summary>
    Task<Dictionary<string, VisionAnalysisResult>> AnalyzeBatchAsync(
        IEnumerable<(byte[] Data, string FileName)> images,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Analyze multiple rolling stock photos with position-specific context.
    ///
    /// <para>
    /// Returns a RAW, UNREVIEWED extraction. This is pure prompt inference:
    /// no entity is created or mutated, and no metadata is stripped. The
    /// speculative fields included here (OcrPassHint, VisualDescription,
    /// CompanyLogoHints, etc.) are for human review only and are not mapped
    /// onto the catalog equipment entity.
    /// </para>
    /// </summary>
    /// <param name="photos">The photos to analyze with their position metadata</param>
    /// <param name="itemType">Optional rolling stock type for role-appropriate extraction</param>
    /// <param name="cancellationToken">Cancellation token for async cancellation</param>
    /// <returns>VisionAnalysisResult with raw structured output for community review</returns>
    Task<VisionAnalysisResult> AnalyzeImagesWithPositionsAsync(
        IEnumerable<PhotoWithPosition> photos,
        RollingStockType? itemType = default,
        CancellationToken cancellationToken = default);
}
