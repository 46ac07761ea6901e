using NorraTia.Application.Common;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Provides intelligent matching between car types/commodities and
/// industry clusters with their specific requirements.
/// </summary>
public interface IIndustryMatchingService
{
    /// <summary>
    /// Get car types that can service a specific commodity.
    /// </summary>
    Task<List<CarTypeCompatibility>> GetCompatibleCarTypesAsync(
        string commodity,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Match a car to an industry spot based on commodity compatibility.
    /// </summary>
    Task<Result<CarCard>> MatchCarToIndustryAsync(
        Guid layoutId,
        Guid industryId,
        string commodity,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get suggested industry/commodity pairs based on available cars.
    /// </summary>
    Task<List<WaybillSuggestion>> GetWaybillSuggestionsAsync(
        Guid layoutId,
        int maxSuggestions = 10,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Analyze empty car distribution vs loading requirements.
    /// </summary>
    Task<EmptyCarAnalysis> AnalyzeEmptyCarDistributionAsync(
        Guid layoutId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get industries that ship a specific commodity.
    /// </summary>
    Task<List<IndustryMatch>> GetShippersForCommodityAsync(
        Guid layoutId,
        string commodity,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get industries that receive a specific commodity.
    /// </summary>
    Task<List<IndustryMatch>> GetReceiversForCommodityAsync(
        Guid layoutId,
        string commodity,
        CancellationToken cancellationToken = default);
}
