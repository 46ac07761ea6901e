/*
 * Manages clubs, which are organization rows whose Type is Club: lookup, search, updating details,
 * soft deletion, and joining and leaving. Each public method opens its own context from the
 * factory and disposes it before returning. Club queries skip rows whose DeletedAt is set, so a
 * club that has been deleted or deactivated looks the same as one that never existed. JoinAsync
 * and LeaveAsync keep the club's stored member count in step by recounting Active memberships in
 * the database. Failures are reported three ways: some methods return a failed Result, some throw,
 * and some return null or do nothing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using System.Text.RegularExpressions;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service for managing Clubs (organizations of type Club).
/// </summary>
public partial class ClubService : IClubService
{
    /// <summary>
    /// Each call creates and disposes a context from this factory, so the entities a method returns
    /// are no longer tracked once it finishes and cannot be saved through this service by changing
    /// them.
    /// </summary>
    private readonly IDbContextFactory<TenantDbContext> _contextFactory;
    private readonly ILogger<ClubService> _logger;
    /// <summary>
    /// Supplies the acting user for the authorization check in UpdateClubAsync; the other methods
    /// take the user id as a parameter instead.
    /// </summary>
    private readonly ICurrentUserService _currentUserService;
    private readonly IFeatureService _featureService;

    // Validation constants
    private const int MaxClubNameLength = 100;
    /// <summary>
    /// These bounds apply only when UpdateClubAsync receives a non-blank name. For example, "ab" (2
    /// characters) throws, while an empty or whitespace name keeps the existing one.
    /// </summary>
    private const int MinClubNameLength = 3;
    /// <summary>
    /// Description and rules limits are checked only when the value is non-null, so null passes
    /// validation.
    /// </summary>
    private const int MaxDescriptionLength = 5000;
    private const int MaxRulesLength = 10000;
    private const int MaxSlugLength = 100;
    private const int MaxLocationLength = 200;
    private const int MaxPostTitleLength = 200;
    private const int MaxPostContentLength = 50000;
    private const int MaxCommentLength = 5000;
    private const int MaxEventTitleLength = 200;
    private const int MaxEventDescriptionLength = 5000;
    private const int MaxCancellationReasonLength = 500;
    private const int MaxGuestCount = 10;

    // Tier limits
    private const int BasicMaxClubs = 1;
    private const int StarterMaxClubs = 3;
    private const int ProMaxClubs = 10;
    private const int ClubMaxClubs = 50;

    // Post rate limits (per day)
    private const int BasicMaxPostsPerDay = 5;
    private const int StarterMaxPostsPerDay = 20;
    private const int ProMaxPostsPerDay = 100;

    // Event attendance limits
    private const int BasicMaxEventAttendeesPerEvent = 10;
    private const int StarterMaxEventAttendeesPerEvent = 50;
    private const int ProMaxEventAttendeesPerEvent = 200;

    public ClubService(
        IDbContextFactory<TenantDbContext> contextFactory,
        ILogger<ClubService> logger,
        ICurrentUserService currentUserService,
        IFeatureService featureService)
    {
        _contextFactory = contextFactory;
        _logger = logger;
        _currentUserService = currentUserService;
        _featureService = featureService;
    }

    /// <summary>
    /// Validate slug format.
    /// </summary>
    private bool IsValidSlug(string slug)
    {
        // Slug must be lowercase alphanumeric with hyphens only
        return Regex.IsMatch(slug, @"^[a-z0-9-]+$");
    }

    /// <summary>
    /// Get club by ID.
    /// </summary>
    public async Task<Result<Organization>> GetClubAsync(Guid organizationId)
    {
        // Every exception, including a database failure, is logged and returned as a failed Result
        // carrying the exception message.
        try
        {
            using var context = await _contextFactory.CreateDbContextAsync();

            var club = await context.Organizations
                .Include(c => c.Members)
                .Where(c => c.Type == OrganizationType.Club && c.DeletedAt == null)
                .FirstOrDefaultAsync(c => c.Id == organizationId);

            return club != null
                ? Result<Organization>.Success(club)
                : Result<Organization>.Failure("Club not found");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting club: {OrganizationId}", organizationId);
            return Result<Organization>.Failure(ex.Message);
        }
    }

    /// <summary>
    /// Get club by slug.
    /// </summary>
    public async Task<Organization?> GetClubBySlugAsync(string slug)
    {
        using var context = await _contextFactory.CreateDbContextAsync();

        // Only the argument is lowercased, so a stored slug containing uppercase letters never
        // matches. Slugs that satisfy IsValidSlug are all lowercase.
        return await context.Organizations
            .Include(c => c.Members)
            .Where(c => c.Type == OrganizationType.Club && c.DeletedAt == null)
            .FirstOrDefaultAsync(c => c.Slug == slug.ToLowerInvariant());
    }

    /// <summary>
    /// Update club details.
    /// </summary>
    public async Task<Organization> UpdateClubAsync(Guid organizationId, Organization club)
    {
        using var context = await _contextFactory.CreateDbContextAsync();

        // The club is loaded before authorization, so an unknown or deleted id throws
        // InvalidOperationException even for callers with no rights.
        var existing = await context.Organizations
            .Include(c => c.Members)
            .Where(c => c.Type == OrganizationType.Club && c.DeletedAt == null)
            .FirstOrDefaultAsync(c => c.Id == organizationId);

        if (existing == null)
        {
            throw new InvalidOperationException($"Club {organizationId} not found");
        }

        // Check authorization - only owner or admins can update
        var currentUserId = _currentUserService.UserId;
        // The membership query does not filter on status, so an Owner or Admin row passes the
        // check whatever its membership status.
        var membership = await context.OrganizationMemberships
            .FirstOrDefaultAsync(m => m.OrganizationId == organizationId && m.UserId == currentUserId);

        // A missing membership and a Member role both end here. Input validation runs only after
        // this, so an unauthorized caller gets this error even when the input is also invalid.
        if (membership == null || (membership.Role != OrganizationRole.Owner && membership.Role != OrganizationRole.Admin))
        {
            throw new UnauthorizedAccessException("You must be an owner or administrator to update this club");
        }

        // Validate input
        if (!string.IsNullOrWhiteSpace(club.Name))
        {
            if (club.Name.Length < MinClubNameLength)
            {
                throw new ArgumentException($"Club name must be at least {MinClubNameLength} characters");
            }
            if (club.Name.Length > MaxClubNameLength)
            {
                throw new ArgumentException($"Club name cannot exceed {MaxClubNameLength} characters");
            }
        }

        if (club.Description != null && club.Description.Length > MaxDescriptionLength)
        {
            throw new ArgumentException($"Description cannot exceed {MaxDescriptionLength} characters");
        }

        if (club.ClubRules != null && club.ClubRules.Length > MaxRulesLength)
        {
            throw new ArgumentException($"Rules cannot exceed {MaxRulesLength} characters");
        }

        // Validate website URL if provided
        if (!string.IsNullOrEmpty(club.Website) && !IsValidUrl(club.Website))
        {
            throw new ArgumentException("Invalid website URL format");
        }

        // When the supplied name is blank, the existing name is passed back in, so a partial
        // update cannot clear the name. The type is always forced to Club.
        existing.UpdateDetails(
            name: string.IsNullOrWhiteSpace(club.Name) ? existing.Name! : club.Name,
            type: OrganizationType.Club,
            description: club.Description);

        // Branding and settings values are passed through as given, with no check for null.
        existing.SetClubBranding(
            avatarUrl: club.AvatarUrl,
            bannerImageUrl: club.BannerImageUrl);

        existing.UpdateClubSettings(
            meetingSchedule: club.MeetingSchedule,
            clubRules: club.ClubRules);

        // All three domain updates are saved in this single call.
        await context.SaveChangesAsync();

        _logger.LogInformation("User {UserId} updated club {OrganizationId}", currentUserId, organizationId);

        return existing;
    }

    private bool IsValidUrl(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
               (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    /// <summary>
    /// Delete a club.
    /// </summary>
    public async Task DeleteClubAsync(Guid organizationId, Guid userId)
    {
        using var context = await _contextFactory.CreateDbContextAsync();

        var club = await context.Organizations
            .Where(c => c.Type == OrganizationType.Club && c.DeletedAt == null)
            .FirstOrDefaultAsync(c => c.Id == organizationId);

        // A null club gives a null Guid?, which never equals userId. An unknown club and a caller
        // who is not the founder both return silently with no error.
        if (club?.FounderId == userId)
        {
            // Soft delete
            club.DeletedAt = DateTime.UtcNow;
            // This is a soft delete. The row stays in the table, but every club query here filters
            // it out from now on.
            club.DeletedBy = userId.ToString();

            await context.SaveChangesAsync();
            _logger.LogInformation("Deleted club {OrganizationId}", organizationId);
        }
    }

    /// <summary>
    /// Deactivate a club (soft delete).
    /// </summary>
    public async Task DeactivateClubAsync(Guid organizationId, Guid userId)
    {
        using var context = await _contextFactory.CreateDbContextAsync();

        var club = await context.Organizations
            .Where(c => c.Type == OrganizationType.Club && c.DeletedAt == null)
            .FirstOrDefaultAsync(c => c.Id == organizationId);

        // Follows the same founder-only rule and soft-delete fields as DeleteClubAsync but writes
        // no log entry, so deletion and deactivation cannot be told apart afterwards.
        if (club?.FounderId == userId)
        {
            club.DeletedAt = DateTime.UtcNow;
            club.DeletedBy = userId.ToString();
            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Search for clubs.
    /// </summary>
    public async Task<IEnumerable<Organization>> SearchClubsAsync(string query, int limit = 20)
    {
        using var context = await _contextFactory.CreateDbContextAsync();

        // Both the query and the stored text are lowercased, so matching ignores case. "Chess"
        // finds a club named "City chess circle" through a substring match on the name or the
        // description.
        var queryLower = query.ToLowerInvariant();

        // Clubs with no stored member count sort as 0, so they come after any club with members.
        // At most limit rows are returned.
        return await context.Organizations
            .Include(c => c.Members)
            .Where(c => c.Type == OrganizationType.Club && c.DeletedAt == null)
            .Where(c => c.Name!.ToLower().Contains(queryLower) ||
                       (c.Description != null && c.Description.ToLower().Contains(queryLower)))
            .OrderByDescending(c => c.ClubMemberCount ?? 0)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Get featured clubs.
    /// </summary>
    public async Task<IEnumerable<Organization>> GetFeaturedClubsAsync(int limit = 10)
    {
        using var context = await _contextFactory.CreateDbContextAsync();

        // "Featured" here simply means the largest clubs by stored member count, up to limit.
        return await context.Organizations
            .Include(c => c.Members)
            .Where(c => c.Type == OrganizationType.Club && c.DeletedAt == null)
            .OrderByDescending(c => c.ClubMemberCount ?? 0)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Get clubs a user is member of.
    /// </summary>
    public async Task<IEnumerable<Organization>> GetUserClubsAsync(Guid userId)
    {
        using var context = await _contextFactory.CreateDbContextAsync();

        // Only Active memberships count. The Members collection is not included and the result has
        // no ordering.
        return await context.Organizations
            .Where(c => c.Type == OrganizationType.Club && c.DeletedAt == null)
            .Where(c => c.Members.Any(m => m.UserId == userId && m.Status == MemberStatus.Active))
            .ToListAsync();
    }

    /// <summary>
    /// Get clubs by category.
    /// </summary>
    public async Task<IEnumerable<Organization>> GetClubsByCategoryAsync(ClubCategory category, int limit = 20)
    {
        using var context = await _contextFactory.CreateDbContextAsync();

        // Filters on the exact category, then orders by stored member count with null treated as
        // 0.
        return await context.Organizations
            .Include(c => c.Members)
            .Where(c => c.Type == OrganizationType.Club && c.DeletedAt == null)
            .Where(c => c.ClubCategory == category)
            .OrderByDescending(c => c.ClubMemberCount ?? 0)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Join a club.
    /// </summary>
    public async Task<Result<OrganizationMembership>> JoinAsync(Guid organizationId, Guid userId)
    {
        // The existing-membership check runs before the club lookup, so a user who already has a
        // row gets success even if the club has since been deleted.
        using var context = await _contextFactory.CreateDbContextAsync();

        // Check if already a member
        var existing = await context.OrganizationMemberships
            .Include(m => m.User)
            .FirstOrDefaultAsync(m => m.OrganizationId == organizationId && m.UserId == userId);

        // Memberships of any status are returned unchanged, so a user whose membership was ended
        // gets the old row back instead of a new one.
        if (existing != null)
        {
            return Result<OrganizationMembership>.Success(existing);
        }

        var club = await context.Organizations
            .Include(c => c.Members)
            .Where(c => c.Type == OrganizationType.Club && c.DeletedAt == null)
            .FirstOrDefaultAsync(c => c.Id == organizationId);

        if (club == null)
        {
            return Result<OrganizationMembership>.Failure($"Club {organizationId} not found");
        }

        // Every new joiner starts with the Member role. Owner and Admin are never granted here.
        var member = OrganizationMembership.Create(userId, organizationId, OrganizationRole.Member, false, false, false, null);

        context.OrganizationMemberships.Add(member);
        
        // When approval is required the stored count is left alone, because the new membership is
        // not counted as joined yet.
        if (!club.RequireApprovalToJoin)
        {
            // The count reads saved rows, and the new membership has only been added to the
            // context, so it is missing from the count. Adding 1 covers it: 4 active members give
            // a stored count of 5.
            var count = await context.OrganizationMemberships.CountAsync(m => m.OrganizationId == organizationId && m.Status == MemberStatus.Active);
            club.UpdateClubMemberCount(count + 1);
        }

        // The new membership and the count update are saved together.
        await context.SaveChangesAsync();
        return Result<OrganizationMembership>.Success(member);
    }

    /// <summary>
    /// Leave a club.
    /// </summary>
    public async Task<Result<bool>> LeaveAsync(Guid organizationId, Guid userId)
    {
        using var context = await _contextFactory.CreateDbContextAsync();

        var member = await context.OrganizationMemberships
            .FirstOrDefaultAsync(m => m.OrganizationId == organizationId && m.UserId == userId);

        if (member == null)
        {
            return Result<bool>.Failure("Membership not found");
        }

        // Owners are refused so the club keeps the person who holds that role. The membership row
        // is left untouched.
        if (member.Role == OrganizationRole.Owner)
        {
            return Result<bool>.Failure("Owners cannot leave a club");
        }

        // Membership is ended rather than deleted, so the row stays and GetMembershipAsync still
        // finds it.
        member.EndMembership("Left voluntarily");
        
        var club = await context.Organizations
            .Where(c => c.Type == OrganizationType.Club && c.DeletedAt == null)
            .FirstOrDefaultAsync(c => c.Id == organizationId);
        
        // When the club is missing or deleted, the count update is skipped, but the ended
        // membership is still saved.
        if (club != null)
        {
            // The count reads the stored rows, where the leaving member is still Active, so that row is left out.
            var count = await context.OrganizationMemberships.CountAsync(m => m.OrganizationId == organizationId && m.Id != member.Id && m.Status == MemberStatus.Active);
            // With 6 Active rows including the leaver, the count excluding that row's id is 5, and
            // that value is stored.
            club.UpdateClubMemberCount(count);
        }

        await context.SaveChangesAsync();
        return Result<bool>.Success(true);
    }

    /// <summary>
    /// Get club membership for a user.
    /// </summary>
    public async Task<Result<OrganizationMembership>> GetMembershipAsync(Guid organizationId, Guid userId)
    {
        // Unlike JoinAsync, this returns a membership of any status and turns exceptions into a
        // failed Result.
        try
        {
            using var context = await _contextFactory.CreateDbContextAsync();

            var membership = await context.OrganizationMemberships
                .Include(m => m.User)
                .FirstOrDefaultAsync(m => m.OrganizationId == organizationId && m.UserId == userId);

            return membership != null
                ? Result<OrganizationMembership>.Success(membership)
                : Result<OrganizationMembership>.Failure("Membership not found");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting membership: {OrganizationId}, {UserId}", organizationId, userId);
            return Result<OrganizationMembership>.Failure(ex.Message);
        }
    }

    /// <summary>
    /// Get club members.
    /// </summary>
    public async Task<IEnumerable<OrganizationMembership>> GetMembersAsync(Guid organizationId, MemberStatus? status = null)
    {
        using var context = await _contextFactory.CreateDbContextAsync();

        var query = context.OrganizationMemberships
            .Include(m => m.User)
            .Where(m => m.OrganizationId == organizationId);

        // Passing no status means Active only. Ended or other statuses must be asked for
        // explicitly.
        if (status.HasValue)
        {
            query = query.Where(m => m.Status == status.Value);
        }
        else
        {
            query = query.Where(m => m.Status == MemberStatus.Active);
        }

        // The sort uses the Role enum's underlying value, then join time, so members appear
        // grouped by role and oldest first within each role.
        return await query
            .OrderBy(m => m.Role)
            .ThenBy(m => m.JoinedAt)
            .ToListAsync();
    }
}
