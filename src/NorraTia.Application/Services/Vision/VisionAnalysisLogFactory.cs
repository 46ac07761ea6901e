using System.Text.Json;
using NorraTia.Application.DTOs;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Services.Vision;

/// <summary>
/// Single source of truth for building a <see cref="VisionAnalysisLog"/> row from a completed vision
/// inference.
/// </summary>
/// <remarks>
/// <para>
/// <b>Raw-JSON fallback</b>: when <see cref="VisionAnalysisDto.RawResponse"/> is null or blank we
/// re-serialize the DTO so the stored response captures the real DTO payload and never an empty stub.
/// </para>
/// </remarks>
public static class VisionAnalysisLogFactory
{
    /// <summary>
    /// Shared <see cref="JsonSerializerOptions"/> used by the re-serialization fallback. Static to
    /// avoid allocating a fresh options instance on every call.
    /// </summary>
    private static readonly JsonSerializerOptions FallbackSerializerOptions = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    /// <summary>
    /// Builds a retention <see cref="VisionAnalysisLog"/> for a single identification call.
    /// </summary>
    /// <param name="dto">
    /// The DTO returned from the vision inference. <see cref="VisionAnalysisDto.RawResponse"/>
    /// is the preferred source for the stored response; when null or blank, the DTO is
    /// re-serialized (fallback) so the value is never empty.
    /// </param>
    /// <param name="organizationId">Non-nullable org scope — the log must be attributed before persisting.</param>
    /// <param name="rollingStockId">Nullable for system-scope (admin/retry) inferences.</param>
    /// <param name="photoId">Optional alternate identifier when the response belongs to a gallery photo.</param>
    /// <param name="promptVersion">
    /// Stable prompt identifier for dashboard segmentation. <c>null</c> when unknown.
    /// </param>
    /// <param name="costInCents">Per-call cost in cents; defaults to 0 for callers that don't propagate cost.</param>
    /// <param name="processingTimeMs">Overrides <see cref="VisionAnalysisDto.ProcessingTimeMs"/> when the caller measured its own stopwatch.</param>
    public static VisionAnalysisLog ForAnalysis(
        VisionAnalysisDto dto,
        Guid organizationId,
        Guid? rollingStockId,
        Guid? photoId = null,
        string? promptVersion = null,
        decimal costInCents = 0m,
        int? processingTimeMs = null)
    {
        ArgumentNullException.ThrowIfNull(dto);

        var rawResponse = ResolveRawResponse(dto);
        var modelVersion = dto.ToVisionAnalysisResult().Metadata.ModelVersion;

        var inputTokens = dto.InputTokens;
        var outputTokens = dto.OutputTokens;
        var actualTokens = dto.TotalTokens ?? ((dto.InputTokens ?? 0) + (dto.OutputTokens ?? 0));

        return VisionAnalysisLog.CreateRetention(
            organizationId: organizationId,
            rollingStockId: rollingStockId,
            rawResponse: rawResponse,
            modelVersion: modelVersion,
            promptVersion: promptVersion,
            analyzedAt: DateTime.UtcNow,
            inputTokens: inputTokens,
            outputTokens: outputTokens,
            tokensConsumed: actualTokens,
            estimatedCostUsd: dto.EstimatedCostUsd,
            costInCents: costInCents,
            processingTimeMs: processingTimeMs ?? dto.ProcessingTimeMs,
            photoId: photoId,
            provider: "Azure");
    }

    /// <summary>
    /// Returns the raw JSON to store for the analysis.
    /// A non-blank <see cref="VisionAnalysisDto.RawResponse"/> is the preferred source; otherwise we
    /// fall back to re-serializing the DTO.
    /// </summary>
    private static string ResolveRawResponse(VisionAnalysisDto dto)
    {
        if (!string.IsNullOrWhiteSpace(dto.RawResponse))
        {
            return dto.RawResponse!;
        }

        return JsonSerializer.Serialize(dto, FallbackSerializerOptions);
    }
}
