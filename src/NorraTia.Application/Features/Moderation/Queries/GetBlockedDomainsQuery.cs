/*
 * Returns the blocked domains that are not soft-deleted for the organization named in the query,
 * sorted alphabetically by Domain and not paged. The global entries, which carry no organization,
 * can optionally be merged in.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.SharedKernel;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Features.Moderation.Queries;

public record GetBlockedDomainsQuery : IQuery<Result<List<BlockedDomain>>>
{
    public Guid? OrganizationId { get; init; }
    /// <summary>
    /// When true, the handler adds rows whose OrganizationId is null to the rows of the requested
    /// organization.
    /// </summary>
    public bool IncludeGlobal { get; init; } = true;
}

public class GetBlockedDomainsQueryHandler : IQueryHandler<GetBlockedDomainsQuery, Result<List<BlockedDomain>>>
{
    private readonly IApplicationDbContext _context;

    public GetBlockedDomainsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<List<BlockedDomain>>> HandleAsync(GetBlockedDomainsQuery request, CancellationToken cancellationToken = default)
    {
        var query = _context.BlockedDomains.Where(d => d.DeletedAt == null);
        
        if (request.IncludeGlobal)
        {
            // If request.OrganizationId is itself null, both sides of this test select the same
            // global rows.
            query = query.Where(d => d.OrganizationId == null || d.OrganizationId == request.OrganizationId);
        }
        else
        {
            query = query.Where(d => d.OrganizationId == request.OrganizationId);
        }
        
        var domains = await query.OrderBy(d => d.Domain).ToListAsync(cancellationToken);
        return Result<List<BlockedDomain>>.Success(domains);
    }
}
