using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Extensions;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Economy;

/// <summary>
/// Every filter is optional and independent; leaving all of them null asks for industries across
/// every country, region and type.
/// </summary>
public record GetEconomyIndustriesByRegionQuery : IQuery<Result<IReadOnlyList<EconomyIndustryDto>>>
{
    /// <summary>
    /// Optional. Set for the review page's "industries in this scan's
    /// region" lookup; null returns industries across all regions.
    /// </summary>
    public string? CountryCode { get; init; }

    /// <summary>Optional. Narrows to a single state/province.</summary>
    public string? RegionCode { get; init; }

    /// <summary>Optional. Narrows to one industry type (FISH_RESTAURANT etc.).</summary>
    public string? IndustryType { get; init; }

    /// <summary>
    /// Tenant lens.
    /// </summary>
    public Guid? TenantId { get; init; }
}
