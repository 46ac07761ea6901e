/*
 * Looks up the founding-member record for one user in one organization and maps it to a DTO, or
 * returns null when there is none. The handler runs a single filtered query. It logs a miss at
 * debug level, and it logs any exception at error level before rethrowing it to the caller.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.FoundingMember;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.FoundingMember;

/// <summary>
/// Query to get founding member details for a specific user and organization.
/// </summary>
public class GetFoundingMemberQuery : IQuery<FoundingMemberDto?>
{
    public Guid UserId { get; set; }
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// This constructor requires both identifiers, though the settable properties still allow them
    /// to be changed afterwards.
    /// </summary>
    public GetFoundingMemberQuery(Guid userId, Guid organizationId)
    {
        UserId = userId;
        OrganizationId = organizationId;
    }
}

/// <summary>
/// Handler for GetFoundingMemberQuery.
/// </summary>
public class GetFoundingMemberQueryHandler : IQueryHandler<GetFoundingMemberQuery, FoundingMemberDto?>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetFoundingMemberQueryHandler> _logger;

    public GetFoundingMemberQueryHandler(
        IApplicationDbContext context,
        ILogger<GetFoundingMemberQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<FoundingMemberDto?> HandleAsync(
        GetFoundingMemberQuery request,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Soft-deleted rows (DeletedAt set) are skipped. If several live rows match the pair,
            // the first one the database returns is used.
            var foundingMember = await _context.FoundingMembers
                .Where(fm => fm.UserId == request.UserId &&
                            fm.OrganizationId == request.OrganizationId &&
                            fm.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            if (foundingMember == null)
            {
                _logger.LogDebug(
                    "No founding member found for User {UserId}, Organization {OrganizationId}",
                    request.UserId, request.OrganizationId);
                // Absence is a normal outcome, not an error, so callers must handle a null result.
                return null;
            }

            return new FoundingMemberDto
            {
                Id = foundingMember.Id,
                UserId = foundingMember.UserId,
                OrganizationId = foundingMember.OrganizationId,
                BadgeNumber = foundingMember.BadgeNumber,
                JoinedAt = foundingMember.JoinedAt,
                DiscountCouponId = foundingMember.DiscountCouponId,
                IsActive = foundingMember.IsActive,
                CreatedAt = foundingMember.CreatedAt
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error retrieving founding member for User {UserId}, Organization {OrganizationId}",
                request.UserId, request.OrganizationId);
            // The bare throw rethrows the original exception with its stack trace after logging,
            // so the handler never swallows a database failure.
            throw;
        }
    }
}
