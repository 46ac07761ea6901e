using Microsoft.EntityFrameworkCore;
using NorraTia.Domain.Enums;
using NorraTia.Application.Common;
using NorraTia.Application.Extensions;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Economy;

/// <summary>
/// The "who produces / consumes X" query — the inverse-mode read that lists
/// industry capabilities for a commodity. Reads the IndustryCapability rows,
/// optionally narrowed by flow direction and by the parent industry's
/// country and region.
///
/// Tenant discipline (L1 invariant): an explicit TenantId param wins, falling
/// back to the tenant resolver. The same tenant predicate (VisibleToTenant)
/// is applied to both the parent industries and the capability rows.
///
/// Reads go through the shared interfaces, never the NorthAmerica extension —
/// this must work for any-jurisdiction tenants.
/// </summary>
public record GetIndustryCapabilitiesForCommodityQuery
    : IQuery<Result<IReadOnlyList<IndustryCapabilityDto>>>
{
    public string CommodityCode { get; init; } = string.Empty;
    public FlowDirection? Direction { get; init; }
    public string? CountryCode { get; init; }
    public string? RegionCode { get; init; }
    public Guid? TenantId { get; init; }
}

public class GetIndustryCapabilitiesForCommodityQueryHandler
    : IQueryHandler<GetIndustryCapabilitiesForCommodityQuery, Result<IReadOnlyList<IndustryCapabilityDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetIndustryCapabilitiesForCommodityQueryHandler(
        IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<IReadOnlyList<IndustryCapabilityDto>>> HandleAsync(
        GetIndustryCapabilitiesForCommodityQuery query, CancellationToken cancellationToken = default)
    {
        // Whitespace-only codes are rejected before any database read. The empty default fails
        // here too.
        if (string.IsNullOrWhiteSpace(query.CommodityCode))
            return Result<IReadOnlyList<IndustryCapabilityDto>>.Failure("CommodityCode is required");

        // Explicit param wins, falling back to the tenant resolver.
        var tenantId = query.TenantId ?? _tenantService.CurrentTenantId;

        // Capability rows hold the direction as text, so the enum is compared by its name. A null
        // direction keeps rows of every direction.
        var directionName = query.Direction?.ToString();

        // Geography constraints live on the PARENT industry (country/region
        // are properties of where the industry operates, not of the commodity
        // capability row) — so resolve a matching parent-industry id set first
        // with the same tenant predicate the capability query uses.
        // Skipped entirely when no geographic filter is asked for.
        List<Guid>? industryIds = null;
        // Only null skips a filter here. An empty string still narrows to industries whose code
        // equals it.
        if (query.CountryCode != null || query.RegionCode != null)
        {
            industryIds = await _context.EconomyIndustries
                .VisibleToTenant(tenantId)
                .Where(i => query.CountryCode == null || i.CountryCode == query.CountryCode)
                .Where(i => query.RegionCode == null || i.RegionCode == query.RegionCode)
                .Select(i => i.Id)
                .ToListAsync(cancellationToken);
        }

        var items = await _context.IndustryCapabilities
            .VisibleToTenant(tenantId)
            .Where(c => c.CommodityCode == query.CommodityCode)
            .Where(c => directionName == null || c.Direction == directionName)
            .Where(c => industryIds == null || industryIds.Contains(c.EconomyIndustryId))
            .Select(c => new IndustryCapabilityDto
            {
                Id = c.Id, EconomyIndustryId = c.EconomyIndustryId,
                CommodityCode = c.CommodityCode, Direction = c.Direction,
                MonthlyVolume = c.MonthlyVolume, VolumeUnit = c.VolumeUnit,
                LoadType = c.LoadType, SeasonalProfileId = c.SeasonalProfileId
            })
            .ToListAsync(cancellationToken);

        // No matching capability is still a success carrying an empty list, not a failure.
        return Result<IReadOnlyList<IndustryCapabilityDto>>.Success(items);
    }
}
