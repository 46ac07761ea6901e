/*
 * Returns a player's reputation summary within the caller's organization. The organization is
 * taken from the current user service and the player from the query. Only a row that is not
 * soft-deleted is considered. Its values are copied into a DTO, with the tier returned as its enum
 * name.
 */
namespace NorraTia.Application.Features.Moderation.Queries;

using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

public record GetPlayerReputationQuery : IQuery<Result<PlayerReputationDto>>
{
    /// <summary>
    /// The player to look up; the organization is never supplied by the caller.
    /// </summary>
    public Guid UserId { get; init; }
}

public class PlayerReputationDto
{
    public Guid UserId { get; init; }
    public decimal ReputationScore { get; init; }
    public string ReputationTier { get; init; } = string.Empty;
    public bool IsRestricted { get; init; }
    public int TotalWarnings { get; init; }
    public int TotalMutes { get; init; }
    public int TotalBans { get; init; }
    /// <summary>
    /// Copied from the stored reputation as-is, not calculated here.
    /// </summary>
    public int DaysSinceLastViolation { get; init; }
}

public class GetPlayerReputationQueryHandler : IQueryHandler<GetPlayerReputationQuery, Result<PlayerReputationDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;

    public GetPlayerReputationQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService)
    {
        _context = context;
        _currentUserService = currentUserService;
    }

    public async Task<Result<PlayerReputationDto>> HandleAsync(GetPlayerReputationQuery query, CancellationToken cancellationToken)
    {
        var organizationId = _currentUserService.OrganizationId;
        // Guid.Empty means there is no organization context, so the handler fails without
        // querying.
        if (organizationId == Guid.Empty)
        {
            return Result<PlayerReputationDto>.Failure("Organization context required");
        }

        // FirstOrDefaultAsync takes the first matching row. A user with no reputation row in this
        // organization gets a "not found" failure, not a default score.
        var reputation = await _context.PlayerReputations
            .Where(r => r.UserId == query.UserId &&
                       r.OrganizationId == organizationId &&
                       r.DeletedAt == null)
            .Select(r => new PlayerReputationDto
            {
                UserId = r.UserId,
                ReputationScore = r.ReputationScore,
                ReputationTier = r.ReputationTier.ToString(),
                IsRestricted = r.IsRestricted,
                TotalWarnings = r.TotalWarnings,
                TotalMutes = r.TotalMutes,
                TotalBans = r.TotalBans,
                DaysSinceLastViolation = r.DaysSinceLastViolation,
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (reputation == null)
        {
            return Result<PlayerReputationDto>.Failure("Player reputation not found");
        }

        return Result<PlayerReputationDto>.Success(reputation);
    }
}
