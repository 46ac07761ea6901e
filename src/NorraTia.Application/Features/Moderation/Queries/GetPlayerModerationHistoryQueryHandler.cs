/*
 * Builds one player's moderation history inside the caller's organization. It reads the
 * organization from the current user and returns a failure if there is none. It then runs four
 * awaited queries in turn on the same context (moderation actions, reports, reputation and
 * appeals), each filtered to the query's UserId and that organization. The results are folded into
 * one DTO and returned as a success Result.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Features.Moderation.Queries
{
    /// <summary>
    /// Handler for GetPlayerModerationHistoryQuery
    /// </summary>
    public class GetPlayerModerationHistoryQueryHandler : IQueryHandler<GetPlayerModerationHistoryQuery, Result<PlayerModerationHistoryDto>>
    {
        private readonly IApplicationDbContext _context;
        private readonly ICurrentUserService _currentUserService;

        public GetPlayerModerationHistoryQueryHandler(IApplicationDbContext context, ICurrentUserService currentUserService)
        {
            _context = context;
            _currentUserService = currentUserService;
        }

        /// <summary>
        /// Actions and reports skip soft-deleted rows and keep only the 50 newest. Appeals have no
        /// DeletedAt filter and no limit. Reputation takes the first matching row, or null if none
        /// exists.
        /// </summary>
        public async Task<Result<PlayerModerationHistoryDto>> HandleAsync(GetPlayerModerationHistoryQuery query, CancellationToken cancellationToken)
        {
            var organizationId = _currentUserService.OrganizationId;
            // Guid.Empty means the user has no organization context, so the handler returns before
            // any database query runs.
            if (organizationId == Guid.Empty)
            {
                return Result<PlayerModerationHistoryDto>.Failure("Organization context required");
            }

            // Get moderation actions against this player
            var actions = await _context.ModerationActionLogs
                .Where(a => a.TargetUserId == query.UserId && a.OrganizationId == organizationId && a.DeletedAt == null)
                .OrderByDescending(a => a.CreatedAt)
                .Take(50)
                .Select(a => new ModerationActionHistoryItem
                {
                    Id = a.Id,
                    ActionType = a.ActionType,
                    Reason = a.Reason,
                    ActionDate = a.CreatedAt,
                    ModeratorName = null, // Would require additional lookup
                    IsReversed = !a.IsActive
                })
                .ToListAsync(cancellationToken);

            // Get reports against this player
            var reports = await _context.PlayerReports
                .Where(r => r.ReportedPlayerId == query.UserId && r.OrganizationId == organizationId && r.DeletedAt == null)
                .OrderByDescending(r => r.SubmittedAt)
                .Take(50)
                .Select(r => new ReportHistoryItem
                {
                    Id = r.Id,
                    Category = r.Category.ToString(),
                    Status = r.Status.ToString(),
                    SubmittedAt = r.SubmittedAt
                })
                .ToListAsync(cancellationToken);

            // Get reputation
            var reputation = await _context.PlayerReputations
                .Where(r => r.UserId == query.UserId && r.OrganizationId == organizationId)
                .FirstOrDefaultAsync(cancellationToken);

            // Get appeals
            var appeals = await _context.ModerationAppeals
                .Where(a => a.UserId == query.UserId && a.OrganizationId == organizationId)
                .ToListAsync(cancellationToken);

            // The totals are counts of the already limited lists, so a player with 80 reports
            // shows TotalReportsAgainst = 50. AppealsGranted counts the loaded appeals whose
            // ActionReversed is true, in memory. With no reputation row, the score and tier are
            // null.
            var dto = new PlayerModerationHistoryDto
            {
                UserId = query.UserId,
                TotalReportsAgainst = reports.Count,
                TotalActionsReceived = actions.Count,
                TotalAppeals = appeals.Count,
                AppealsGranted = appeals.Count(a => a.ActionReversed),
                ReputationScore = reputation?.ReputationScore,
                ReputationTier = reputation?.ReputationTier.ToString(),
                Actions = actions,
                ReportsAgainst = reports
            };

            return Result<PlayerModerationHistoryDto>.Success(dto);
        }
    }
}
