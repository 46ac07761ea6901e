/*
 * Reports whether the current user's personal organization is scheduled for deletion and counts
 * the records that deletion would cover. The handler finds the user's home-organization
 * membership, first by the membership's own flag and then through an organization marked as the
 * user's home. If no membership is found, it returns an unsuccessful result rather than throwing.
 * Otherwise it reads the grace-period state from the loaded organization and runs five counts, one
 * after another, on the same context. Any exception is logged and returned as an unsuccessful
 * result with a generic message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Account;

/// <summary>
/// Query to get account deletion status for a user
/// </summary>
public record GetAccountDeletionStatusQuery() : IQuery<GetAccountDeletionStatusResult>;

/// <summary>
/// Result of GetAccountDeletionStatusQuery
/// </summary>
public record GetAccountDeletionStatusResult
{
    /// <summary>
    /// When Success is false, only ErrorMessage is set, and the remaining fields keep their
    /// defaults of false, null or zero.
    /// </summary>
    public bool Success { get; init; }
    public bool IsPending { get; init; }
    /// <summary>
    /// This and DaysRemaining are null unless IsPending is true.
    /// </summary>
    public DateTime? DeletionScheduledFor { get; init; }
    public int? DaysRemaining { get; init; }
    public int ItemCount { get; init; }
    public int PhotoCount { get; init; }
    public int LayoutCount { get; init; }
    public int LocationCount { get; init; }
    public int DocumentCount { get; init; }
    public string? ErrorMessage { get; init; }
}

/// <summary>
/// Handler for GetAccountDeletionStatusQuery
/// </summary>
public class GetAccountDeletionStatusQueryHandler : IQueryHandler<GetAccountDeletionStatusQuery, GetAccountDeletionStatusResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<GetAccountDeletionStatusQueryHandler> _logger;

    public GetAccountDeletionStatusQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<GetAccountDeletionStatusQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<GetAccountDeletionStatusResult> HandleAsync(
        GetAccountDeletionStatusQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The user id is read once here and used by every lookup and count below.
            var userId = _currentUserService.UserId;

            // Get user's personal organization membership where user is home user
            var personalOrgMembership = await _context.OrganizationMemberships
                .Include(om => om.Organization)
                .FirstOrDefaultAsync(om => 
                    om.UserId == userId && 
                    om.IsHomeOrganization && 
                    om.DeletedAt == null,
                    cancellationToken);

            // The fallback covers a user whose membership lacks the home flag but whose
            // organization names them as its home user; the second query matches the membership by
            // organization id alone.
            if (personalOrgMembership == null)
            {
                // Check if user has a home organization directly
                var homeOrg = await _context.Organizations
                    .FirstOrDefaultAsync(o => 
                        o.IsHomeOrganization && 
                        o.HomeOrganizationUserId == userId &&
                        o.DeletedAt == null,
                        cancellationToken);

                if (homeOrg != null)
                {
                    // Get the membership for this org
                    personalOrgMembership = await _context.OrganizationMemberships
                        .Include(om => om.Organization)
                        .FirstOrDefaultAsync(om => 
                            om.UserId == userId && 
                            om.OrganizationId == homeOrg.Id &&
                            om.DeletedAt == null,
                            cancellationToken);
                }
            }

            // Both lookups have failed at this point, so there is no organization to report on and
            // the result carries only the message.
            if (personalOrgMembership == null)
            {
                _logger.LogWarning(
                    "Account deletion status check: user {UserId} is not in their personal organization context",
                    userId);

                return new GetAccountDeletionStatusResult
                {
                    Success = false,
                    ErrorMessage = "Please switch to your personal organization to view account deletion status."
                };
            }

            // Organization was loaded by the Include in whichever lookup succeeded, so no further
            // query is needed here.
            var org = personalOrgMembership.Organization;
            var orgId = org.Id;

            // Check if organization is in soft-deleted (grace period) status
            var isPending = org.AccountStatus == AccountStatus.Suspended && 
                           org.GracePeriodEndDate.HasValue;

            DateTime? deletionScheduledFor = null;
            int? daysRemaining = null;

            // Pending needs both Suspended status and a grace end date; a suspended organization
            // without a date is reported as not pending, with null schedule and days.
            if (isPending)
            {
                deletionScheduledFor = org.GracePeriodEndDate;
                var timeRemaining = org.GracePeriodEndDate!.Value - DateTime.UtcNow;
                // The cast truncates toward zero, so 2.9 days left gives 2, and 0.5 days gives 0.
                // An end date already passed yields a negative span, which Math.Max clamps to 0.
                daysRemaining = Math.Max(0, (int)timeRemaining.TotalDays);
            }

            // Count data that will be deleted (in org scope)
            var itemCount = await _context.RollingStocks
                .CountAsync(r => 
                    r.OrganizationId == orgId && 
                    r.DeletedAt == null, 
                cancellationToken);

            // Every count filters on the same organization id and skips soft-deleted rows; they
            // are awaited in sequence rather than in parallel on the shared context.
            var photoCount = await _context.Photos
                .CountAsync(p => 
                    p.OrganizationId == orgId && 
                    p.DeletedAt == null, 
                cancellationToken);

            var layoutCount = await _context.Layouts
                .CountAsync(l => 
                    l.OrganizationId == orgId && 
                    l.DeletedAt == null, 
                cancellationToken);

            var locationCount = await _context.Locations
                .CountAsync(l => 
                    l.OrganizationId == orgId && 
                    l.DeletedAt == null, 
                cancellationToken);

            var documentCount = await _context.Documents
                .CountAsync(d => 
                    d.OrganizationId == orgId && 
                    d.DeletedAt == null, 
                cancellationToken);

            // Counts are returned even when nothing is pending, so callers can show what deletion
            // would remove before it is requested.
            return new GetAccountDeletionStatusResult
            {
                Success = true,
                IsPending = isPending,
                DeletionScheduledFor = deletionScheduledFor,
                DaysRemaining = daysRemaining,
                ItemCount = itemCount,
                PhotoCount = photoCount,
                LayoutCount = layoutCount,
                LocationCount = locationCount,
                DocumentCount = documentCount
            };
        }
        catch (Exception ex)
        {
            // The user id is read again from the service because the local variable is scoped to
            // the try block.
            _logger.LogError(
                ex,
                "Failed to get account deletion status for user {UserId}",
                _currentUserService.UserId);

            // The exception detail goes only to the log; the caller receives a fixed message with
            // all counts at zero.
            return new GetAccountDeletionStatusResult
            {
                Success = false,
                ErrorMessage = "An unexpected error occurred while retrieving account deletion status."
            };
        }
    }
}
