/*
 * Returns the full detail of one player report, but only if it belongs to the caller's
 * organization. The organization comes from the current user service, not from the query. A single
 * database query filters by report id, organization and soft-delete state, and projects the result
 * straight into the detail DTO. Any miss produces the same "not found" failure.
 */
namespace NorraTia.Application.Features.Moderation.Queries;

using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

/// <summary>
/// Handler for getting a specific player report.
/// </summary>
public class GetPlayerReportQueryHandler : IQueryHandler<GetPlayerReportQuery, Result<PlayerReportDetailDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;

    public GetPlayerReportQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService)
    {
        _context = context;
        _currentUserService = currentUserService;
    }

    public async Task<Result<PlayerReportDetailDto>> HandleAsync(
        GetPlayerReportQuery query,
        CancellationToken cancellationToken)
    {
        // A Guid.Empty value is treated as having no organization context, and the handler fails
        // before touching the database.
        var organizationId = _currentUserService.OrganizationId;
        if (organizationId == Guid.Empty)
        {
            return Result<PlayerReportDetailDto>.Failure("Organization context required");
        }

        // Because the filter includes the organization, a report from another organization looks
        // exactly like a missing one. Soft-deleted reports are also excluded. In the projection,
        // ReporterName becomes "Anonymous" when IsAnonymous is set, and a missing display name
        // becomes "Unknown". AssignedToName stays null when no moderator is assigned. Category,
        // Severity and Status are returned as enum names.
        var report = await _context.PlayerReports
            .Where(r => r.Id == query.ReportId && r.OrganizationId == organizationId && r.DeletedAt == null)
            .Select(r => new PlayerReportDetailDto
            {
                Id = r.Id,
                ReporterId = r.ReporterId,
                ReporterName = r.IsAnonymous ? "Anonymous" : (r.Reporter.DisplayName ?? "Unknown"),
                IsAnonymous = r.IsAnonymous,
                ReportedPlayerId = r.ReportedPlayerId,
                ReportedPlayerName = r.ReportedPlayer.DisplayName ?? "Unknown",
                Category = r.Category.ToString(),
                Subcategory = r.Subcategory,
                Severity = r.Severity.ToString(),
                Title = r.Title,
                Description = r.Description,
                Status = r.Status.ToString(),
                SubmittedAt = r.SubmittedAt,
                IncidentTimestamp = r.IncidentTimestamp,
                HasEvidence = r.HasEvidence,
                ChatLogUrl = r.ChatLogUrl,
                AssignedToId = r.AssignedToModeratorId,
                AssignedToName = r.AssignedToModerator != null ? r.AssignedToModerator.DisplayName : null,
                AssignedAt = r.AssignedAt,
                ActionTaken = r.ActionTaken,
                ActionReason = r.ActionReason,
                ModeratorNotes = r.ModeratorNotes,
                ResolvedAt = r.ResolvedAt,
            })
            .FirstOrDefaultAsync(cancellationToken);

        // Null means no report matched the id, the organization and the not-deleted filter
        // together.
        if (report == null)
        {
            return Result<PlayerReportDetailDto>.Failure("Player report not found");
        }

        return Result<PlayerReportDetailDto>.Success(report);
    }
}
