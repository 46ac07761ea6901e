/*
 * Lists whitelisted domains that are not soft-deleted, sorted by domain, for the requested
 * organization and, unless told otherwise, the rows that have no organization.
 */
namespace NorraTia.Application.Features.Moderation.Queries;

using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

/// <summary>
/// Query for getting whitelisted domains.
/// </summary>
public record GetWhitelistedDomainsQuery : IQuery<Result<List<WhitelistedDomain>>>
{
    public Guid? OrganizationId { get; init; }
    /// <summary>
    /// Defaults to true, so a request that only sets OrganizationId also receives the rows with no
    /// organization.
    /// </summary>
    public bool IncludeGlobal { get; init; } = true;
}

/// <summary>
/// Handler for getting whitelisted domains.
/// </summary>
public class GetWhitelistedDomainsQueryHandler : IQueryHandler<GetWhitelistedDomainsQuery, Result<List<WhitelistedDomain>>>
{
    private readonly IApplicationDbContext _context;

    public GetWhitelistedDomainsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<List<WhitelistedDomain>>> HandleAsync(GetWhitelistedDomainsQuery request, CancellationToken cancellationToken = default)
    {
        var query = _context.WhitelistedDomains
            .Where(d => d.DeletedAt == null);

        if (request.IncludeGlobal)
        {
            // Global rows are chosen by a null OrganizationId, not by the IsGlobal flag. For
            // example, for organization X this returns X's rows plus every row with no
            // organization.
            query = query.Where(d => d.OrganizationId == null || d.OrganizationId == request.OrganizationId);
        }
        else
        {
            query = query.Where(d => d.OrganizationId == request.OrganizationId);
        }

        // Loads every matching row in one list, with no paging.
        var domains = await query
            .OrderBy(d => d.Domain)
            .ToListAsync(cancellationToken);

        return Result<List<WhitelistedDomain>>.Success(domains);
    }
}
