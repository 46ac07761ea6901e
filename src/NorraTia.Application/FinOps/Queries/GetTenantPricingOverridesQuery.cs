/*
 * Lists a page of tenant-specific vision pricing overrides along with their organization names.
 * The handler reads a page from the pricing repository using Skip and Take and collects the
 * distinct organization ids. It fetches all matching names in one query, then maps each override
 * row to a DTO. A null name becomes "Unnamed", and an id with no organization row becomes
 * "Unknown".
 */
using NorraTia.Application.Common;
using NorraTia.Application.FinOps.Dtos;
using NorraTia.Application.Services;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.FinOps.Queries;

public sealed class GetTenantPricingOverridesQuery : IQuery<List<VisionPricingOverrideDto>>
{
    public int Skip { get; set; }
    /// <summary>
    /// The page size defaults to 25 and Skip to 0. Both values go to the repository unchanged.
    /// </summary>
    public int Take { get; set; } = 25;
}

public sealed class GetTenantPricingOverridesQueryHandler
    : IQueryHandler<GetTenantPricingOverridesQuery, List<VisionPricingOverrideDto>>
{
    private readonly IVisionPricingRepository _repo;
    private readonly IApplicationDbContext _context;

    public GetTenantPricingOverridesQueryHandler(IVisionPricingRepository repo, IApplicationDbContext context)
    {
        _repo = repo;
        _context = context;
    }

    public async Task<List<VisionPricingOverrideDto>> HandleAsync(
        GetTenantPricingOverridesQuery query,
        CancellationToken cancellationToken)
    {
        var rows = await _repo.ListTenantOverridesAsync(query.Skip, query.Take);

        // Distinct keeps the Contains list short when several overrides share an organization, and
        // rows without an organization id are left out of the lookup.
        var orgIds = rows.Where(r => r.OrganizationId.HasValue)
            .Select(r => r.OrganizationId!.Value)
            .Distinct()
            .ToList();

        // Look up every org name in one DB round-trip instead of N+1
        // per-override lookups.
        var orgLookup = await _context.Organizations
            .Where(o => orgIds.Contains(o.Id))
            .Select(o => new { o.Id, o.Name })
            .ToDictionaryAsync(x => x.Id, x => x.Name ?? "Unnamed", cancellationToken);

        // Every returned row needs an OrganizationId, because calling .Value on a null one throws
        // InvalidOperationException during this mapping.
        return rows.Select(r => new VisionPricingOverrideDto
        {
            OrganizationId = r.OrganizationId!.Value,
            OrganizationName = orgLookup.TryGetValue(r.OrganizationId.Value, out var name) ? name : "Unknown",
            BasePerPhotoCents = r.BasePerPhotoCents,
            ConfidenceMultiplier = r.ConfidenceMultiplier,
            BaseConfidenceCents = r.BaseConfidenceCents,
            MinimumPhotoCostCents = r.MinimumPhotoCostCents,
            MaxPhotoCostCents = r.MaxPhotoCostCents,
            EffectiveFromUtc = r.EffectiveFromUtc
        }).ToList();
    }
}
