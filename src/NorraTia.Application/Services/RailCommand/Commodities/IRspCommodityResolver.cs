using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services.RailCommand.Commodities;

/// <summary>
/// Resolves an RSP 4-character commodity code against the platform's
/// <c>FreightType</c> / <c>CommodityCategory</c> catalog, including prefix roll-ups,
/// crosswalks, and era-scoped standards.
/// </summary>
public interface IRspCommodityResolver
{
    /// <summary>True when <paramref name="code"/> matches the well-formed RSP shape.</summary>
    bool IsValidCode(string? code);

    /// <summary>
    /// Resolve a code to its display name, category, era profiles, and crosswalks.
    /// Returns <c>null</c> when the code cannot be resolved.
    /// </summary>
    Task<RspCommodityResolution?> ResolveAsync(string? code, CancellationToken cancellationToken = default);

    /// <summary>
    /// Looks up a category by its code; returns null when there is no such category.
    /// </summary>
    Task<CommodityCategory?> GetCategoryAsync(string categoryCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Every code whose <c>ParentCode</c> chain passes through <paramref name="prefixCode"/>.
    /// </summary>
    Task<IReadOnlyList<FreightType>> RollUpAsync(string prefixCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Crosswalks for this RSP code.
    /// </summary>
    Task<IReadOnlyList<CommodityCrosswalk>> GetCrosswalksAsync(string rspCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// The era-specific standard for this RSP code, if one exists for <paramref name="era"/>.
    /// </summary>
    Task<CommodityEraProfile?> GetEraProfileAsync(string rspCode, RailroadEra era, CancellationToken cancellationToken = default);
}
