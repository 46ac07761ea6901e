/*
 * Lists economy nodes in one country, optionally narrowed by region, node type and mode, within a
 * tenant scope. The handler rejects a blank country code first, then resolves the tenant. It turns
 * the enum filters into their names because the entity stores type and mode as strings. It then
 * runs one filtered projection query. An absent optional filter matches every row, and a query
 * that matches nothing still succeeds with an empty list.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Extensions;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Economy;

/// <summary>
/// Lists EconomyNodes scoped to a country + optional region.
/// </summary>
public record GetEconomyNodesByRegionQuery : IQuery<Result<IReadOnlyList<EconomyNodeDto>>>
{
    /// <summary>ISO-3166 alpha-2 country code (required).</summary>
    public string CountryCode { get; init; } = string.Empty;

    /// <summary>ISO-3166-2 region/subdivision code (optional).</summary>
    public string? RegionCode { get; init; }

    /// <summary>Optional node-type filter.</summary>
    public Domain.Enums.EconomyNodeType? NodeType { get; init; }

    /// <summary>Optional mode filter.</summary>
    public Domain.Enums.EconomyMode? Mode { get; init; }

    /// <summary>Optional tenant scope; defaults to current tenant.</summary>
    public Guid? TenantId { get; init; }
}

/// <summary>Lists EconomyNodes for a region.</summary>
public class GetEconomyNodesByRegionQueryHandler : IQueryHandler<GetEconomyNodesByRegionQuery, Result<IReadOnlyList<EconomyNodeDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetEconomyNodesByRegionQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<IReadOnlyList<EconomyNodeDto>>> HandleAsync(
        GetEconomyNodesByRegionQuery query,
        CancellationToken cancellationToken = default)
    {
        // Empty and whitespace-only codes such as "  " fail here before any database work. Any
        // other value is compared exactly as given, with no trimming or case change.
        if (string.IsNullOrWhiteSpace(query.CountryCode))
        {
            return Result<IReadOnlyList<EconomyNodeDto>>.Failure("CountryCode is required");
        }

        // As in the single-node lookup, an explicit TenantId wins and only a null falls back to
        // the current tenant.
        var tenantId = query.TenantId ?? _tenantService.CurrentTenantId;
        // The entity's NodeType and Mode are compared to strings, so each enum filter becomes its
        // name here, outside the expression. A null filter stays null, which disables that Where
        // clause below.
        var nodeTypeName = query.NodeType?.ToString();
        var modeName = query.Mode?.ToString();

        // Each optional filter has the form "value == null || column == value". With RegionCode
        // null, every region in the country is returned. An empty-string RegionCode is not null,
        // so it matches only nodes whose region code is also empty. No ordering is applied, so row
        // order is whatever the database returns.
        var dtos = await _context.EconomyNodes
            .VisibleToTenant(tenantId)
            .Where(n => n.CountryCode == query.CountryCode)
            .Where(n => query.RegionCode == null || n.RegionCode == query.RegionCode)
            .Where(n => nodeTypeName == null || n.NodeType == nodeTypeName)
            .Where(n => modeName == null || n.Mode == modeName)
            .Select(n => new EconomyNodeDto
            {
                Id = n.Id,
                OrganizationId = n.OrganizationId,
                Mode = n.Mode,
                NodeType = n.NodeType,
                Name = n.Name,
                Latitude = n.Latitude,
                Longitude = n.Longitude,
                CountryCode = n.CountryCode,
                RegionCode = n.RegionCode,
                ValidFromEra = n.ValidFromEra,
                ValidToEra = n.ValidToEra,
                OperatingCarrierId = n.OperatingCarrierId,
                ExternalSourceCode = n.ExternalSourceCode,
                ExternalSourceId = n.ExternalSourceId,
                IsSynthesized = n.IsSynthesized,
                ProvenanceSource = n.ProvenanceSource,
                ProvenanceConfidence = n.ProvenanceConfidence,
                SourceCitationId = n.SourceCitationId
            })
            .ToListAsync(cancellationToken);

        // An empty list is still a success. The only failure this handler returns is the missing
        // country code.
        return Result<IReadOnlyList<EconomyNodeDto>>.Success(dtos);
    }
}
