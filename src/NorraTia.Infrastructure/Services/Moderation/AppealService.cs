/*
 * Manages moderation appeals for the organization reported by the current user service. Players
 * submit appeals against logged moderation actions, and reviewers then start review, approve, deny
 * or escalate them; a statistics call summarizes the results. Every appeal query filters by that
 * organization and skips rows whose DeletedAt is set. Each state change loads the appeal through
 * GetAppealAsync, lets the entity method apply the transition, then saves through the same
 * TenantDbContext. Approval can also end the linked suspension through the suspension service
 * before that save.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Moderation;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services.Moderation;

/// <summary>
/// Implementation of appeal management operations
/// </summary>
public class AppealService : IAppealService
{
    /// <summary>
    /// One context serves every query and save in this service, so entity changes made by the
    /// appeal methods are tracked here until SaveChangesAsync runs.
    /// </summary>
    private readonly TenantDbContext _dbContext;
    private readonly ICurrentUserService _currentUserService;
    private readonly ISuspensionService _suspensionService;
    private readonly ILogger<AppealService> _logger;

    public AppealService(
        TenantDbContext dbContext,
        ICurrentUserService currentUserService,
        ISuspensionService suspensionService,
        ILogger<AppealService> logger)
    {
        _dbContext = dbContext;
        _currentUserService = currentUserService;
        _suspensionService = suspensionService;
        _logger = logger;
    }

    /// <summary>
    /// Submit appeal for moderation action
    /// </summary>
    public async Task<ModerationAppeal> SubmitAppealAsync(
        Guid userId,
        Guid moderationActionId,
        string appealReason,
        string playerStatement,
        List<string>? evidenceUrls = null,
        CancellationToken cancellationToken = default)
    {
        // Guid.Empty means there is no organization context, and submission refuses to create an
        // appeal without one; the eligibility check below has no such guard of its own.
        var organizationId = _currentUserService.OrganizationId;
        if (organizationId == Guid.Empty)
            throw new InvalidOperationException("Organization context required");

        // Check eligibility
        var (isEligible, reason) = await CheckAppealEligibilityAsync(userId, moderationActionId, cancellationToken);
        // The eligibility message is carried into the exception text, e.g. "Not eligible to
        // appeal: This moderation action is no longer active".
        if (!isEligible)
            throw new InvalidOperationException($"Not eligible to appeal: {reason}");

        // Get moderation action
        var action = await _dbContext.ModerationActionLogs
            .FirstOrDefaultAsync(a => a.Id == moderationActionId, cancellationToken);

        // Eligibility already found this action within the organization, so this branch is reached
        // only if the row cannot be found by the second, unfiltered lookup.
        if (action == null)
            throw new InvalidOperationException("Moderation action not found");

        // Create appeal
        var appeal = ModerationAppeal.Create(
            organizationId,
            userId,
            moderationActionId,
            action.ActionType,
            action.CreatedAt,
            action.Reason,
            appealReason,
            playerStatement);

        // Attach evidence if provided
        if (evidenceUrls != null && evidenceUrls.Any())
        {
            // Null and empty lists both skip this call, so an appeal without evidence never has
            // AttachEvidence invoked.
            appeal.AttachEvidence(evidenceUrls);
        }

        // The appeal is inserted and saved in one step, and the Id logged below is the one the
        // entity created.
        _dbContext.ModerationAppeals.Add(appeal);
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Appeal {AppealId} submitted by user {UserId} for action {ActionId}", appeal.Id, userId, moderationActionId);
        return appeal;
    }

    /// <summary>
    /// Get appeal eligibility (not already appealed, action still exists)
    /// </summary>
    public async Task<(bool eligible, string? message)> CheckAppealEligibilityAsync(
        Guid userId,
        Guid moderationActionId,
        CancellationToken cancellationToken = default)
    {
        // With an empty organization id, both queries below match only rows stored with an empty
        // organization.
        var organizationId = _currentUserService.OrganizationId;

        // Check if already appealed
        var existingAppeal = await _dbContext.ModerationAppeals
            .Where(a => a.UserId == userId && a.ModerationActionId == moderationActionId && 
                       a.OrganizationId == organizationId && a.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        // A pending or denied appeal blocks a new one, while an existing Approved or Escalated
        // appeal falls through to the action checks.
        if (existingAppeal != null)
        {
            if (existingAppeal.Status == AppealStatus.Submitted || existingAppeal.Status == AppealStatus.UnderReview)
                return (false, "An appeal for this action is already pending");
            if (existingAppeal.Status == AppealStatus.Denied)
                return (false, "This action has already been appealed and denied");
        }

        // Check if action still exists and is active
        var action = await _dbContext.ModerationActionLogs
            .FirstOrDefaultAsync(a => a.Id == moderationActionId && a.OrganizationId == organizationId, cancellationToken);

        // The action must belong to the current organization and still be active. A missing action
        // is reported before an inactive one.
        if (action == null)
            return (false, "Moderation action not found");

        if (!action.IsActive)
            return (false, "This moderation action is no longer active");

        // Success carries a null message, so callers should read the flag rather than the text.
        return (true, null);
    }

    /// <summary>
    /// Get appeal by ID
    /// </summary>
    public async Task<ModerationAppeal?> GetAppealAsync(
        Guid appealId,
        CancellationToken cancellationToken = default)
    {
        // This is the shared loader for every review method, so an appeal from another
        // organization or a soft-deleted one surfaces there as "Appeal not found".
        var organizationId = _currentUserService.OrganizationId;
        return await _dbContext.ModerationAppeals
            .Where(a => a.Id == appealId && a.OrganizationId == organizationId && a.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Get pending appeals (for admin review queue)
    /// </summary>
    public async Task<List<ModerationAppeal>> GetPendingAppealsAsync(
        int skip = 0,
        int take = 50,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _currentUserService.OrganizationId;
        // Only Submitted and UnderReview count as pending, so escalated appeals are absent from
        // this queue. Ordering is oldest first; skip 50, take 50 returns the 51st to 100th oldest.
        return await _dbContext.ModerationAppeals
            .Where(a => a.OrganizationId == organizationId && 
                       (a.Status == AppealStatus.Submitted || a.Status == AppealStatus.UnderReview) &&
                       a.DeletedAt == null)
            .OrderBy(a => a.SubmittedAt)
            .Skip(skip)
            .Take(take)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Get appeals by user
    /// </summary>
    public async Task<List<ModerationAppeal>> GetUserAppealsAsync(
        Guid userId,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _currentUserService.OrganizationId;
        // Returns every status, newest first, with no paging.
        return await _dbContext.ModerationAppeals
            .Where(a => a.UserId == userId && a.OrganizationId == organizationId && a.DeletedAt == null)
            .OrderByDescending(a => a.SubmittedAt)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Start reviewing appeal
    /// </summary>
    public async Task StartReviewAsync(
        Guid appealId,
        Guid reviewerId,
        CancellationToken cancellationToken = default)
    {
        var appeal = await GetAppealAsync(appealId, cancellationToken);
        if (appeal == null)
            throw new InvalidOperationException("Appeal not found");

        // The entity decides whether the transition is allowed, and this method only persists the
        // result and logs it.
        appeal.StartReview(reviewerId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Appeal {AppealId} review started by {ReviewerId}", appealId, reviewerId);
    }

    /// <summary>
    /// Approve appeal and remove/modify suspension
    /// </summary>
    public async Task ApproveAppealAsync(
        Guid appealId,
        Guid reviewerId,
        string reason,
        bool reverseSuspension = true,
        CancellationToken cancellationToken = default)
    {
        var appeal = await GetAppealAsync(appealId, cancellationToken);
        if (appeal == null)
            throw new InvalidOperationException("Appeal not found");

        // The decision and its fixed player-facing message are recorded on the entity before any
        // suspension is touched.
        appeal.Approve(reviewerId, reason, "Your appeal has been approved.", reverseSuspension);

        // If reversing suspension, end it
        if (reverseSuspension && appeal.SuspensionId.HasValue)
        {
            // Ending the suspension is awaited before this method's own save, so if it throws, the
            // save and log below do not run.
            await _suspensionService.EndSuspensionAsync(
                appeal.SuspensionId.Value,
                reviewerId,
                $"Appeal approved: {reason}",
                cancellationToken);
        }

        // A single save persists the approval whether or not a suspension was ended, and also when
        // the appeal has no SuspensionId.
        await _dbContext.SaveChangesAsync(cancellationToken);
        _logger.LogInformation("Appeal {AppealId} approved by {ReviewerId}", appealId, reviewerId);
    }

    /// <summary>
    /// Deny appeal (action remains)
    /// </summary>
    public async Task DenyAppealAsync(
        Guid appealId,
        Guid reviewerId,
        string reason,
        CancellationToken cancellationToken = default)
    {
        var appeal = await GetAppealAsync(appealId, cancellationToken);
        if (appeal == null)
            throw new InvalidOperationException("Appeal not found");

        // Denial records a fixed player-facing message. Because Denied blocks eligibility, the
        // player cannot appeal the same action again.
        appeal.Deny(reviewerId, reason, "Your appeal has been denied.");
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Appeal {AppealId} denied by {ReviewerId}", appealId, reviewerId);
    }

    /// <summary>
    /// Escalate appeal to senior review
    /// </summary>
    public async Task EscalateAppealAsync(
        Guid appealId,
        string reason,
        CancellationToken cancellationToken = default)
    {
        var appeal = await GetAppealAsync(appealId, cancellationToken);
        if (appeal == null)
            throw new InvalidOperationException("Appeal not found");

        // Escalation takes no reviewer id, and the resulting status keeps the appeal out of
        // GetPendingAppealsAsync.
        appeal.EscalateToSeniorReview(reason);
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Appeal {AppealId} escalated: {Reason}", appealId, reason);
    }

    /// <summary>
    /// Get appeal statistics
    /// </summary>
    public async Task<AppealStatistics> GetAppealStatisticsAsync(
        CancellationToken cancellationToken = default)
    {
        var organizationId = _currentUserService.OrganizationId;

        // All of the organization's appeals are loaded into memory, and every figure below is
        // counted client-side from that list.
        var appeals = await _dbContext.ModerationAppeals
            .Where(a => a.OrganizationId == organizationId && a.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // Only Approved and Denied count as decided; escalated and pending appeals do not affect
        // the average time.
        var decidedAppeals = appeals.Where(a => a.Status == AppealStatus.Approved || a.Status == AppealStatus.Denied).ToList();

        // The average is computed only when every decided appeal has DecidedAt, otherwise it is 0.
        // Appeals taking 6 and 2 hours average 4.
        var avgResolutionTime = decidedAppeals.Any() && decidedAppeals.All(a => a.DecidedAt.HasValue)
            ? decidedAppeals.Average(a => (a.DecidedAt!.Value - a.SubmittedAt).TotalHours)
            : 0;

        var approvalCount = appeals.Count(a => a.Status == AppealStatus.Approved);
        var totalCount = appeals.Count;

        // ApprovalRate divides approvals by all appeals, including pending and escalated ones: 3
        // approved out of 12 total gives 25 regardless of how many were decided.
        return new AppealStatistics
        {
            TotalAppeals = totalCount,
            PendingAppeals = appeals.Count(a => a.Status == AppealStatus.Submitted || a.Status == AppealStatus.UnderReview),
            ApprovedAppeals = approvalCount,
            DeniedAppeals = appeals.Count(a => a.Status == AppealStatus.Denied),
            EscalatedAppeals = appeals.Count(a => a.Status == AppealStatus.Escalated),
            AverageResolutionTimeHours = avgResolutionTime,
            ApprovalRate = totalCount > 0 ? (double)approvalCount / totalCount * 100 : 0
        };
    }
}
