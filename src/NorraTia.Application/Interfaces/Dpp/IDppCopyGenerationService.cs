using NorraTia.Application.DTOs.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// AI copy generation service for marketing content.
/// Supports headlines, descriptions, social posts, email copy, and more.
/// </summary>
public interface IDppCopyGenerationService
{
    // ============================================================================
    // AD COPY GENERATION
    // ============================================================================

    /// <summary>
    /// Generate ad headlines
    /// </summary>
    Task<GeneratedCopy> GenerateHeadlinesAsync(CopyGenerationRequest request, CancellationToken ct = default);

    /// <summary>
    /// Generate ad descriptions
    /// </summary>
    Task<GeneratedCopy> GenerateDescriptionsAsync(CopyGenerationRequest request, CancellationToken ct = default);

    /// <summary>
    /// Generate call-to-action text
    /// </summary>
    Task<GeneratedCopy> GenerateCallToActionAsync(CopyGenerationRequest request, CancellationToken ct = default);

    /// <summary>
    /// Generate complete ad copy (headline + description + CTA)
    /// </summary>
    Task<GeneratedAdCopy> GenerateFullAdCopyAsync(CopyGenerationRequest request, CancellationToken ct = default);

    // ============================================================================
    // SOCIAL POST GENERATION
    // ============================================================================

    /// <summary>
    /// Generate social media post
    /// </summary>
    Task<GeneratedCopy> GenerateSocialPostAsync(SocialCopyRequest request, CancellationToken ct = default);

    /// <summary>
    /// Generate hashtags for a post
    /// </summary>
    Task<GeneratedCopy> GenerateHashtagsAsync(string content, DppPlatform platform, CancellationToken ct = default);

    // ============================================================================
    // EMAIL COPY GENERATION
    // ============================================================================

    /// <summary>
    /// Generate email subject line
    /// </summary>
    Task<GeneratedCopy> GenerateEmailSubjectAsync(EmailCopyRequest request, CancellationToken ct = default);

    /// <summary>
    /// Generate email body content
    /// </summary>
    Task<GeneratedCopy> GenerateEmailBodyAsync(EmailCopyRequest request, CancellationToken ct = default);

    /// <summary>
    /// Generate email sequence (multiple emails)
    /// </summary>
    Task<GeneratedEmailSequence> GenerateEmailSequenceAsync(EmailSequenceRequest request, CancellationToken ct = default);

    // ============================================================================
    // VARIATIONS & IMPROVEMENTS
    // ============================================================================

    /// <summary>
    /// Generate variations of existing copy
    /// </summary>
    Task<List<string>> GenerateVariationsAsync(
        string original,
        int count,
        string tone,
        CancellationToken ct = default);

    /// <summary>
    /// Improve existing copy based on instructions
    /// </summary>
    Task<string> ImproveAsync(
        string content,
        string instructions,
        CancellationToken ct = default);

    /// <summary>
    /// Translate copy to different language
    /// </summary>
    Task<string> TranslateAsync(
        string content,
        string targetLanguage,
        CancellationToken ct = default);

    /// <summary>
    /// Summarize long content into shorter version
    /// </summary>
    Task<string> SummarizeAsync(string content, int maxWords, CancellationToken ct = default);

    // ============================================================================
    // ANALYSIS
    // ============================================================================

    /// <summary>
    /// Analyze copy quality and provide suggestions
    /// </summary>
    Task<CopyAnalysisResult> AnalyzeCopyAsync(
        string content,
        DppPlatform platform,
        CancellationToken ct = default);
}
