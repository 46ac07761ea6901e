/*
 * Lists a page of active, not soft-deleted suspensions for the caller's organization, newest
 * first, as flat DTOs. The organization comes from ICurrentUserService rather than from the query.
 * An empty organization id ends the call with a failure before the database is touched. The
 * optional UserId, Skip and Take on the query then narrow and page the result.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Features.Moderation.Queries;

/// <summary>
/// Flattened read model of a suspension: both enums travel as their names, and ExpiresAt is copied
/// as stored, so it may be null.
/// </summary>
public class ActiveSuspensionDto
{
    public Guid Id { get; init; }
    public Guid UserId { get; init; }
    public string UserName { get; init; } = string.Empty;
    public string SuspensionType { get; init; } = string.Empty;
    public string Scope { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
    public DateTime StartedAt { get; init; }
    public DateTime? ExpiresAt { get; init; }
    public bool IsPermanent { get; init; }
    public int LoginAttemptsSinceSuspension { get; init; }
}

public class GetActiveSuspensionsQueryHandler : NorraTia.SharedKernel.IQueryHandler<GetActiveSuspensionsQuery, Result<List<ActiveSuspensionDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;

    public GetActiveSuspensionsQueryHandler(IApplicationDbContext context, ICurrentUserService currentUserService)
    {
        _context = context;
        _currentUserService = currentUserService;
    }

    public async Task<Result<List<ActiveSuspensionDto>>> HandleAsync(GetActiveSuspensionsQuery query, CancellationToken cancellationToken)
    {
        var organizationId = _currentUserService.OrganizationId;
        // Guid.Empty stands for a caller with no organization, and querying with it would only
        // match rows whose organization id is empty.
        if (organizationId == Guid.Empty)
            return Result<List<ActiveSuspensionDto>>.Failure("Organization context required");

        var suspensionsQuery = _context.UserSuspensions
            .Where(s => s.OrganizationId == organizationId && s.IsActive && s.DeletedAt == null);

        if (query.UserId.HasValue)
        {
            suspensionsQuery = suspensionsQuery.Where(s => s.UserId == query.UserId.Value);
        }

        // Ordering comes before Skip and Take, so paging walks back from the most recent
        // StartedAt: Skip 20 with Take 10 returns the 21st to 30th newest suspensions. UserName is
        // filled with the fixed text "User" and is not looked up.
        var suspensions = await suspensionsQuery
            .OrderByDescending(s => s.StartedAt)
            .Skip(query.Skip)
            .Take(query.Take)
            .Select(s => new ActiveSuspensionDto
            {
                Id = s.Id,
                UserId = s.UserId,
                UserName = "User",
                SuspensionType = s.SuspensionType.ToString(),
                Scope = s.Scope.ToString(),
                Reason = s.Reason,
                StartedAt = s.StartedAt,
                ExpiresAt = s.ExpiresAt,
                IsPermanent = s.IsPermanent,
                LoginAttemptsSinceSuspension = s.LoginAttemptsSinceSuspension
            })
            .ToListAsync(cancellationToken);

        return Result<List<ActiveSuspensionDto>>.Success(suspensions);
    }
}
