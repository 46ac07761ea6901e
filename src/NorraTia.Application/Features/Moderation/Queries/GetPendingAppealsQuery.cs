/*
 * Returns one page of the caller's organization's open moderation appeals, oldest submission
 * first. The handler reads the organization id from the current user service and returns a failure
 * result if it is empty. Otherwise it keeps appeals that are Submitted or UnderReview and have no
 * DeletedAt, orders them by SubmittedAt, applies Skip and Take, and projects each row into
 * PendingAppealDto inside the database query.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Features.Moderation.Queries;

public record GetPendingAppealsQuery : IQuery<Result<List<PendingAppealDto>>>
{
    public int Skip { get; init; } = 0;
    /// <summary>
    /// With the default Skip of 0, one call returns at most the 50 earliest-submitted open appeals;
    /// Skip = 50 returns the next 50.
    /// </summary>
    public int Take { get; init; } = 50;
}

public class PendingAppealDto
{
    public Guid Id { get; init; }
    public Guid UserId { get; init; }
    public string UserName { get; init; } = string.Empty;
    public string OriginalActionType { get; init; } = string.Empty;
    public DateTime OriginalActionDate { get; init; }
    public string OriginalReason { get; init; } = string.Empty;
    public string AppealReason { get; init; } = string.Empty;
    /// <summary>
    /// Holds the enum member name from AppealStatus.ToString(), such as "Submitted" or
    /// "UnderReview".
    /// </summary>
    public string Status { get; init; } = string.Empty;
    public DateTime SubmittedAt { get; init; }
    public bool HasNewEvidence { get; init; }
    public bool RequiresSeniorReview { get; init; }
}

public class GetPendingAppealsQueryHandler : IQueryHandler<GetPendingAppealsQuery, Result<List<PendingAppealDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;

    public GetPendingAppealsQueryHandler(IApplicationDbContext context, ICurrentUserService currentUserService)
    {
        _context = context;
        _currentUserService = currentUserService;
    }

    public async Task<Result<List<PendingAppealDto>>> HandleAsync(GetPendingAppealsQuery query, CancellationToken cancellationToken)
    {
        var organizationId = _currentUserService.OrganizationId;
        // Guid.Empty means no organization context, so the handler returns a failure instead of
        // querying appeals stored under an empty organization id.
        if (organizationId == Guid.Empty)
        {
            return Result<List<PendingAppealDto>>.Failure("Organization context required");
        }

            // OrderBy must come before Skip and Take so that page boundaries follow submission
            // time. Without it, the row order across pages would be undefined.
            var appeals = await _context.ModerationAppeals
            .Where(a => a.OrganizationId == organizationId && (a.Status == Domain.Entities.Moderation.AppealStatus.Submitted || a.Status == Domain.Entities.Moderation.AppealStatus.UnderReview) && a.DeletedAt == null)
            .OrderBy(a => a.SubmittedAt)
            .Skip(query.Skip)
            .Take(query.Take)
            .Select(a => new PendingAppealDto
            {
                Id = a.Id,
                UserId = a.UserId,
                UserName = "User", // Placeholder
                OriginalActionType = a.OriginalActionType,
                OriginalActionDate = a.OriginalActionDate,
                OriginalReason = a.OriginalReason,
                AppealReason = a.AppealReason,
                Status = a.Status.ToString(),
                SubmittedAt = a.SubmittedAt,
                HasNewEvidence = a.HasNewEvidence,
                RequiresSeniorReview = a.RequiresSeniorReview
            })
            .ToListAsync(cancellationToken);

        return Result<List<PendingAppealDto>>.Success(appeals);
    }
}
