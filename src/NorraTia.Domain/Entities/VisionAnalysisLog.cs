/*
 * Logs one vision-model call for a tenant: the prompt, the response or error, token use, cost and
 * timing, optionally tied to a rolling stock item and a photo. There are two paths. Create records
 * the request, and MarkSuccess or MarkFailure fills in the outcome later. CreateRetention builds a
 * finished, successful record in one step that also keeps the raw response, the model and prompt
 * versions, and split token counts.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class VisionAnalysisLog : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; set; } = null!;

    public Guid? RollingStockId { get; set; }
    public virtual RollingStock? RollingStock { get; set; }

    public Guid? PhotoId { get; set; }
    public virtual Photo? Photo { get; set; }

    public string Prompt { get; set; } = string.Empty;
    public string? Response { get; set; }
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public int TokensConsumed { get; set; }
    /// <summary>
    /// CostInCents and EstimatedCostUsd are stored independently. CreateRetention takes both from
    /// the caller and derives neither from the other.
    /// </summary>
    public decimal CostInCents { get; set; }
    public int ProcessingTimeMs { get; set; }
    public string Provider { get; set; } = "Azure";
    public string Model { get; set; } = string.Empty;
    
    // Retention fields for raw AI response
    public string? ModelVersion { get; set; }
    public string? PromptVersion { get; set; }
    public DateTime? AnalyzedAt { get; set; }
    public int? InputTokens { get; set; }
    public int? OutputTokens { get; set; }
    public decimal? EstimatedCostUsd { get; set; }

    /// <summary>
    /// Success starts false, and the response, tokens, cost and timing keep their defaults until
    /// MarkSuccess or MarkFailure runs.
    /// </summary>
    public static VisionAnalysisLog Create(Guid organizationId, string prompt, string provider = "Azure", string model = "gpt-4o")
    {
        return new VisionAnalysisLog
        {
            OrganizationId = organizationId,
            Prompt = prompt,
            Provider = provider,
            Model = model,
            CreatedAt = DateTime.UtcNow
        };
    }

    public static VisionAnalysisLog CreateRetention(
        Guid organizationId,
        Guid? rollingStockId,
        string rawResponse,
        string modelVersion,
        string promptVersion,
        DateTime analyzedAt,
        int? inputTokens,
        int? outputTokens,
        int tokensConsumed,
        decimal? estimatedCostUsd,
        decimal costInCents,
        int processingTimeMs,
        Guid? photoId = null,
        string provider = "Azure")
    {
        return new VisionAnalysisLog
        {
            OrganizationId = organizationId,
            RollingStockId = rollingStockId,
            PhotoId = photoId,
            Prompt = promptVersion ?? "vision-extraction",
            Response = rawResponse,
            Success = true,
            Provider = provider,
            Model = modelVersion ?? "unknown",
            ModelVersion = modelVersion,
            PromptVersion = promptVersion,
            AnalyzedAt = analyzedAt,
            InputTokens = inputTokens,
            OutputTokens = outputTokens,
            TokensConsumed = tokensConsumed,
            EstimatedCostUsd = estimatedCostUsd,
            CostInCents = costInCents,
            ProcessingTimeMs = processingTimeMs,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Only the combined TokensConsumed is set. InputTokens, OutputTokens, AnalyzedAt and
    /// EstimatedCostUsd keep whatever values they had.
    /// </summary>
    public void MarkSuccess(string response, int tokensConsumed, decimal costInCents, int processingTimeMs)
    {
        Success = true;
        Response = response;
        TokensConsumed = tokensConsumed;
        CostInCents = costInCents;
        ProcessingTimeMs = processingTimeMs;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Tokens and cost are left untouched, so a record from Create keeps zero for both.
    /// </summary>
    public void MarkFailure(string errorMessage, int processingTimeMs)
    {
        Success = false;
        ErrorMessage = errorMessage;
        ProcessingTimeMs = processingTimeMs;
        UpdatedAt = DateTime.UtcNow;
    }
}
