/*
 * Builds one user's operations dashboard within an organization. It loads the user's non-deleted
 * profile and counts the organization's non-deleted layouts, layout industries and trains. It
 * checks whether the user completed a daily puzzle on the current UTC date and derives an
 * achievement count from the profile's points. Each value comes from its own awaited query on the
 * shared context, filled into a single result object.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.OperationsGaming;

public class GetOperationsDashboardQuery : IQuery<OperationsDashboardDto>
{
    public Guid UserId { get; set; }
    public Guid OrganizationId { get; set; }
}

public class GetOperationsDashboardQueryHandler : IQueryHandler<GetOperationsDashboardQuery, OperationsDashboardDto>
{
    private readonly IApplicationDbContext _context;

    public GetOperationsDashboardQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<OperationsDashboardDto> HandleAsync(GetOperationsDashboardQuery query, CancellationToken cancellationToken = default)
    {
        var result = new OperationsDashboardDto();
        var profile = await _context.UserOperationsProfiles
            .FirstOrDefaultAsync(p => p.UserId == query.UserId && p.DeletedAt == null, cancellationToken);
        // The profile is null when the user has no non-deleted profile, and that null is passed to
        // FromEntity as it is.
        result.UserProfile = UserOperationsProfileDto.FromEntity(profile);

        // Get layout/industry counts for the user's organization
        result.LayoutCount = await _context.Layouts
            .Where(l => l.OrganizationId == query.OrganizationId && l.DeletedAt == null)
            .CountAsync(cancellationToken);

        // Industries are tied to the organization through their layout, and only the industry's
        // own DeletedAt is checked here.
        result.IndustryCount = await _context.LayoutIndustries
            .Where(i => i.Layout.OrganizationId == query.OrganizationId && i.DeletedAt == null)
            .CountAsync(cancellationToken);

        result.TrainCount = await _context.Trains
            .Where(t => t.OrganizationId == query.OrganizationId && t.DeletedAt == null)
            .CountAsync(cancellationToken);

        // Daily puzzle completion state
        var today = DateTime.UtcNow.Date;
        // Only attempts with a CompletedAt whose date part equals today's UTC date count, so
        // attempts that were never completed never match.
        result.TodaysPuzzleCompleted = await _context.DailyPuzzleAttempts
            .AnyAsync(a => a.UserId == query.UserId && a.CompletedAt.HasValue && a.CompletedAt.Value.Date == today, cancellationToken);

        // Count unlocked achievements based on points tiers (100 pts per achievement)
        result.AchievementCount = (profile?.TotalPoints ?? 0) / 100;

        // The achievement count uses integer division: 250 points gives 2, 99 gives 0, and a
        // missing profile gives 0.
        return result;
    }
}
