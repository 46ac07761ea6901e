using NorraTia.Application.Common;
using NorraTia.Application.Extensions;
using NorraTia.Domain.Entities.Economy;
using NorraTia.SharedKernel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.Economy;

/// <summary>
/// Lists economy industries by country or region, together with their capabilities.
/// </summary>
public class GetEconomyIndustriesByRegionQueryHandler : IQueryHandler<GetEconomyIndustriesByRegionQuery, Result<IReadOnlyList<EconomyIndustryDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetEconomyIndustriesByRegionQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<IReadOnlyList<EconomyIndustryDto>>> HandleAsync(
        GetEconomyIndustriesByRegionQuery query,
        CancellationToken cancellationToken = default)
    {
        // An empty or whitespace country code fails before any database access. Without this,
        // the country filter would match no industries and the caller would see an empty success
        // instead of an error. A null country code lists industries from every country.
        if (query.CountryCode != null && string.IsNullOrWhiteSpace(query.CountryCode))
        {
            return Result<IReadOnlyList<EconomyIndustryDto>>.Failure("CountryCode is required");
        }

        var tenantId = query.TenantId ?? _tenantService.CurrentTenantId;

        // Tenant visibility is applied before any other filter. A null CountryCode, RegionCode or
        // IndustryType in the query leaves that filter out.
        // Projecting to an anonymous type reads just these columns, and the results are copied
        // into DTOs afterwards.
        var industries = await _context.EconomyIndustries
            .VisibleToTenant(tenantId)
            .Where(i => query.CountryCode == null || i.CountryCode == query.CountryCode)
            .Where(i => query.RegionCode == null || i.RegionCode == query.RegionCode)
            .Where(i => query.IndustryType == null || i.IndustryType == query.IndustryType)
            .Select(i => new
            {
                i.Id,
                i.OrganizationId,
                i.Name,
                i.IndustryType,
                i.OwnerCorporationId,
                i.NearestNodeId,
                i.Latitude,
                i.Longitude,
                i.CountryCode,
                i.RegionCode,
                i.FoundedYear,
                i.ClosedYear,
                i.ValidFromEra,
                i.ValidToEra,
                i.IsSynthesized,
                i.ProvenanceSource,
                i.ProvenanceConfidence,
                i.SourceCitationId
            })
            .ToListAsync(cancellationToken);

        var industryIds = industries.Select(i => i.Id).ToList();
        // Capabilities are fetched in a second query keyed by the industry ids already loaded, so
        // each industry's list is filtered by the same tenant rule. An empty id list yields an
        // empty result, not an error.
        var capabilities = await _context.IndustryCapabilities
            .VisibleToTenant(tenantId)
            .Where(c => industryIds.Contains(c.EconomyIndustryId))
            .Select(c => new IndustryCapabilityDto
            {
                Id = c.Id,
                EconomyIndustryId = c.EconomyIndustryId,
                CommodityCode = c.CommodityCode,
                Direction = c.Direction,
                MonthlyVolume = c.MonthlyVolume,
                VolumeUnit = c.VolumeUnit,
                LoadType = c.LoadType,
                SeasonalProfileId = c.SeasonalProfileId
            })
            .ToListAsync(cancellationToken);

        // Grouping once lets each industry find its capabilities by a dictionary lookup instead of
        // scanning the whole list per industry.
        var capsByIndustry = capabilities
            .GroupBy(c => c.EconomyIndustryId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<IndustryCapabilityDto>)g.ToList());

        // An industry with no visible capabilities gets an empty array rather than null, so
        // callers can enumerate Capabilities without a null check.
        return Result<IReadOnlyList<EconomyIndustryDto>>.Success(
            industries.Select(i => new EconomyIndustryDto
            {
                Id = i.Id,
                OrganizationId = i.OrganizationId,
                Name = i.Name,
                IndustryType = i.IndustryType,
                OwnerCorporationId = i.OwnerCorporationId,
                NearestNodeId = i.NearestNodeId,
                Latitude = i.Latitude,
                Longitude = i.Longitude,
                CountryCode = i.CountryCode,
                RegionCode = i.RegionCode,
                FoundedYear = i.FoundedYear,
                ClosedYear = i.ClosedYear,
                ValidFromEra = i.ValidFromEra,
                ValidToEra = i.ValidToEra,
                IsSynthesized = i.IsSynthesized,
                ProvenanceSource = i.ProvenanceSource,
                ProvenanceConfidence = i.ProvenanceConfidence,
                SourceCitationId = i.SourceCitationId,
                Capabilities = capsByIndustry.TryGetValue(i.Id, out var caps)
                    ? caps
                    : Array.Empty<IndustryCapabilityDto>()
            }).ToList());
    }
}
