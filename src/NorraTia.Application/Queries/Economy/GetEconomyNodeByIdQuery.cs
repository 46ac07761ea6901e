/*
 * Looks up a single economy node by id within a tenant scope and projects it straight into an
 * EconomyNodeDto. The handler resolves the tenant, narrows the node set through VisibleToTenant,
 * matches the id, and turns a missing row into a failed Result rather than a null.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Extensions;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Economy;

/// <summary>
/// Gets an EconomyNode by id.
/// </summary>
public record GetEconomyNodeByIdQuery : IQuery<Result<EconomyNodeDto>>
{
    /// <summary>Node identifier.</summary>
    public Guid Id { get; init; }

    /// <summary>Optional tenant scope; defaults to current tenant.</summary>
    public Guid? TenantId { get; init; }
}

/// <summary>Fetches a single EconomyNode.</summary>
public class GetEconomyNodeByIdQueryHandler : IQueryHandler<GetEconomyNodeByIdQuery, Result<EconomyNodeDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetEconomyNodeByIdQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<EconomyNodeDto>> HandleAsync(
        GetEconomyNodeByIdQuery query,
        CancellationToken cancellationToken = default)
    {
        // An explicit TenantId on the query takes precedence. The current tenant is used only when
        // it is null, so a caller passing tenant A while signed in as B reads within A's scope.
        var tenantId = query.TenantId ?? _tenantService.CurrentTenantId;

        // The Select runs inside the query, so EF Core translates it and fetches only these
        // columns. FirstOrDefaultAsync yields null both when no node has this id and when the node
        // exists but VisibleToTenant filtered it out.
        var dto = await _context.EconomyNodes
            .VisibleToTenant(tenantId)
            .Where(n => n.Id == query.Id)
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
            .FirstOrDefaultAsync(cancellationToken);

        // Not found and out of scope give the same failure message, so callers cannot tell the two
        // cases apart.
        return dto == null
            ? Result<EconomyNodeDto>.Failure("Economy node not found")
            : Result<EconomyNodeDto>.Success(dto);
    }
}
