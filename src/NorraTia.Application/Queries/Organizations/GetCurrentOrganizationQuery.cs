/*
 * Resolves the organization of the signed-in user by taking the first membership row whose UserId
 * equals ICurrentUserService.UserId and loading that membership's Organization in the same query.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Organizations;

public class GetCurrentOrganizationQuery : IQuery<Result<Organization>> { }

public class GetCurrentOrganizationQueryHandler : IQueryHandler<GetCurrentOrganizationQuery, Result<Organization>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;

    public GetCurrentOrganizationQueryHandler(IApplicationDbContext context, ICurrentUserService currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<Result<Organization>> HandleAsync(GetCurrentOrganizationQuery request, CancellationToken cancellationToken = default)
    {
        var membership = await _context.OrganizationMemberships
            .Include(m => m.Organization)
            .FirstOrDefaultAsync(m => m.UserId == _currentUser.UserId, cancellationToken);

        // When the user has no membership the result is still a success, carrying a null
        // organization, so callers must check the value and not only the success flag.
        return Result<Organization>.Success(membership?.Organization);
    }
}
