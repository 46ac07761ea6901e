/*
 * Builds the admin verification queue of museum claims. The handler starts from claims that are
 * not soft-deleted and narrows them to Pending unless IncludeDecided is set. It then inner-joins
 * each claim to its Organization row and projects claim and museum contact fields into
 * MuseumClaimAdminDto, newest first. The query is read-only (no tracking), and the number of rows
 * is logged before returning.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Museums;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Museums;

/// <summary>
/// Lists MuseumClaim rows for the admin verification queue. By default only
/// surfaces Pending claims (newest first); IncludeDecided also returns the
/// already-decided claims.
/// </summary>
public class GetPendingMuseumClaimsQuery : IQuery<List<MuseumClaimAdminDto>>
{
    public bool IncludeDecided { get; set; }
}

public class GetPendingMuseumClaimsQueryHandler : IQueryHandler<GetPendingMuseumClaimsQuery, List<MuseumClaimAdminDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetPendingMuseumClaimsQueryHandler> _logger;

    public GetPendingMuseumClaimsQueryHandler(
        IApplicationDbContext context,
        ILogger<GetPendingMuseumClaimsQueryHandler> logger)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<List<MuseumClaimAdminDto>> HandleAsync(GetPendingMuseumClaimsQuery query, CancellationToken cancellationToken = default)
    {
        // Soft-deleted claims are excluded in both modes; with IncludeDecided set, every other
        // status is returned.
        var q = _context.MuseumClaims.AsNoTracking().Where(c => c.DeletedAt == null);
        if (!query.IncludeDecided)
        {
            q = q.Where(c => c.Status == Domain.Enums.MuseumClaimStatus.Pending);
        }

        // This is an inner join, so a claim whose OrganizationId matches no Organization row is
        // dropped from the result; the organization's own DeletedAt is not checked here.
        var claims = await q
            .Join(_context.Organizations.AsNoTracking(),
                c => c.OrganizationId,
                o => o.Id,
                (c, o) => new { c, o })
            .OrderByDescending(x => x.c.CreatedAt)
            .Select(x => new MuseumClaimAdminDto
            {
                ClaimId = x.c.Id,
                MuseumId = x.c.OrganizationId,
                MuseumName = x.o.Name,
                ClaimantUserId = x.c.ClaimantUserId,
                ClaimantEmail = x.c.ClaimantEmail,
                Status = x.c.Status,
                VerificationMethod = x.c.VerificationMethod,
                MatchedDomain = x.c.MatchedDomain,
                RequestedAt = x.c.CreatedAt,
                MuseumEmail = x.o.Email,
                MuseumWebsite = x.o.Website,
            })
            .ToListAsync(cancellationToken);

        _logger.LogInformation(
            "Loaded {Count} museum claims for admin queue (includeDecided={IncludeDecided})",
            claims.Count, query.IncludeDecided);

        return claims;
    }
}
