/*
 * Analyzes photos given as URLs, giving a combined result for a set, the text found in one photo,
 * and a condition string for a set.
 */
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Application.Services;

public interface IVisionAnalysisService
{
    Task<VisionAnalysisResult> AnalyzePhotosAsync(IEnumerable<string> photoUrls, CancellationToken cancellationToken = default);

    Task<List<string>> ExtractTextAsync(string photoUrl, CancellationToken cancellationToken = default);

    Task<string> AssessConditionAsync(IEnumerable<string> photoUrls, CancellationToken cancellationToken = default);
}
