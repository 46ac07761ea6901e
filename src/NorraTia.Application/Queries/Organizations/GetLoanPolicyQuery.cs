/*
 * Looks up one organization's loan policy. The query carries the OrganizationId, and the handler
 * returns the first LoanPolicies row with that id, wrapped in a success result.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Organizations;

// ============================================================================
// GET LOAN POLICY
// ============================================================================

public class GetLoanPolicyQuery : IQuery<Result<LoanPolicy>>
{
    public Guid OrganizationId { get; set; }
}

public class GetLoanPolicyQueryHandler : IQueryHandler<GetLoanPolicyQuery, Result<LoanPolicy>>
{
    private readonly IApplicationDbContext _context;

    public GetLoanPolicyQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<LoanPolicy>> HandleAsync(GetLoanPolicyQuery request, CancellationToken cancellationToken = default)
    {
        var policy = await _context.LoanPolicies
            .FirstOrDefaultAsync(p => p.OrganizationId == request.OrganizationId, cancellationToken);

        // If no policy row exists, the result is still a success whose value is null; no error is
        // raised.
        return Result<LoanPolicy>.Success(policy);
    }
}
