using NorraTia.Application.DTOs;
using NorraTia.Application.DTOs.Vision;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Provider-agnostic service for analyzing rolling stock images using AI Vision.
/// Implementations can use OpenAI, Anthropic, or other vision model providers.
///
/// Prompt directory structure:
///   prompts/vision/
///     seed/
///       analysis.prompt.yaml              — default full equipment analysis prompt
///       vision_hints.prompt.yaml          — seed hints prompt
///       ai_evaluation.prompt.yaml         — AI ratings evaluation prompt
///       market_comparison.prompt.yaml     — market comparison prompt
///     user/
///       analysis.prompt.yaml              — customized analysis prompt (takes precedence)
///       vision_hints.prompt.yaml          — customized hints prompt
///       ai_evaluation.prompt.yaml         — customized ratings prompt
///       market_comparison.prompt.yaml     — customized comparison prompt
///     yaml_schema.md                      — YAML prompt schema reference
/// </summary>
public interface IVisionService
{
    /// <summary>
    /// Extracts vision hints from an image: text lines, positions, bounding boxes,
    /// salient feature hypotheses, and escalation triggers.
    /// Returns raw hints for downstream resolution only — no entity is created.
    /// </summary>
    Task<VisionHintsDto> ExtractVisionHintsAsync(
        byte[] imageData,
        string fileName,
        PhotoPosition position,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Analyzes a rolling stock image from URL using the default prompt.
    /// </summary>
    Task<VisionAnalysisDto> AnalyzeRollingStockImageAsync(
        string imageUrl,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Analyzes multiple images (e.g., side, end, roof views) using the default prompt.
    /// </summary>
    Task<VisionAnalysisDto> AnalyzeMultipleImagesAsync(
        IEnumerable<string> imageUrls,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Analyzes multiple images with position-specific context using the default prompt.
    /// </summary>
    Task<VisionAnalysisDto> AnalyzeMultipleImagesAsync(
        IEnumerable<ImageWithMetadata> images,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Analyze an image with a custom prompt (for specific extraction tasks).
    /// </summary>
    Task<VisionAnalysisDto> AnalyzeImageWithPromptAsync(
        string imageUrl,
        string prompt,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets information about the vision provider being used.
    /// </summary>
    string ProviderName { get; }

    /// <summary>
    /// Gets the maximum number of images that can be analyzed in one batch.
    /// </summary>
    int MaxImagesPerBatch { get; }

    /// <summary>
    /// Gets whether the provider supports structured outputs (JSON schema).
    /// </summary>
    bool SupportsStructuredOutputs { get; }

    /// <summary>
    /// Gets whether the provider supports multi-image context reasoning.
    /// </summary>
    bool SupportsMultiImageContext { get; }
}
