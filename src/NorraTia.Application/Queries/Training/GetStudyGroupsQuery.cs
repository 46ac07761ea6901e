/*
 * Defines the study-group listing query, its result shapes and its handler. The handler first
 * loads the signed-in user's non-deleted memberships, then filters non-deleted groups by the
 * Filter value, counts the matches and fetches one page, newest first. Two further queries load
 * owner display names and the user's own membership rows for that page, and these are merged into
 * each StudyGroupDto. TotalCount covers the whole filtered set, while MyGroupCount counts every
 * membership the user holds, whatever the filter or page.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Training;

public class GetStudyGroupsQuery : IQuery<StudyGroupsDto>
{
    /// <summary>
    /// Any other value applies no filter beyond excluding deleted groups.
    /// </summary>
    public string Filter { get; set; } = "MyGroups"; // "MyGroups", "Discover"
    /// <summary>
    /// Page is 1-based: page 1 skips nothing, and page 3 with a size of 20 skips 40 rows.
    /// </summary>
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}

public class StudyGroupsDto
{
    public List<StudyGroupDto> Groups { get; set; } = new();
    public int TotalCount { get; set; }
    /// <summary>
    /// Number of the user's non-deleted memberships, not limited by Filter or paging.
    /// </summary>
    public int MyGroupCount { get; set; }
}

public class StudyGroupDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string OwnerName { get; set; } = string.Empty;
    public string? CertificationName { get; set; }
    public string? CertificationCode { get; set; }
    public int MemberCount { get; set; }
    public int MaxMembers { get; set; }
    public bool IsPublic { get; set; }
    public string Status { get; set; } = string.Empty; // Active, Completed, Archived
    public int TotalXpEarned { get; set; }
    
    // Current user context
    public bool IsMember { get; set; }
    public bool IsOwner { get; set; }
    /// <summary>
    /// The My* members stay null when the user has no membership in the group. IsOwner comes from
    /// OwnerId and does not depend on membership.
    /// </summary>
    public string? MyRole { get; set; }
    public int? MyXpContributed { get; set; }
    public int? MyModulesCompleted { get; set; }
    
    public DateTime CreatedAt { get; set; }
}

public class GetStudyGroupsQueryHandler : IQueryHandler<GetStudyGroupsQuery, StudyGroupsDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;

    public GetStudyGroupsQueryHandler(IApplicationDbContext context, ICurrentUserService currentUserService)
    {
        _context = context;
        _currentUserService = currentUserService;
    }

    public async Task<StudyGroupsDto> HandleAsync(GetStudyGroupsQuery query, CancellationToken ct = default)
    {
        var userId = _currentUserService.UserId;
        // A Guid.Empty user id returns an empty result with zero counts and runs no queries.
        if (userId == Guid.Empty)
        {
            return new StudyGroupsDto();
        }

        // Get user's group memberships
        var myMembershipGroupIds = await _context.TrainingStudyGroupMembers
            .Where(m => m.UserId == userId && m.DeletedAt == null)
            .Select(m => m.StudyGroupId)
            .ToListAsync(ct);

        // Base query for groups
        var baseQuery = _context.TrainingStudyGroups
            .Include(g => g.CertificationDefinition)
            .Where(g => g.DeletedAt == null);

        // Apply filter
        if (query.Filter == "MyGroups")
        {
            // Show only groups the user is a member of
            baseQuery = baseQuery.Where(g => myMembershipGroupIds.Contains(g.Id));
        }
        else if (query.Filter == "Discover")
        {
            // Show public groups the user is NOT a member of
            baseQuery = baseQuery.Where(g => g.IsPublic && g.Status != "Archived" && !myMembershipGroupIds.Contains(g.Id));
        }

        // Counted before Skip and Take so it reports the full filtered total for paging.
        var totalCount = await baseQuery.CountAsync(ct);

        var groups = await baseQuery
            .OrderByDescending(g => g.CreatedAt)
            .Skip((query.Page - 1) * query.PageSize)
            .Take(query.PageSize)
            .ToListAsync(ct);

        // Get owner names
        var ownerIds = groups.Select(g => g.OwnerId).Distinct().ToList();
        // Owners missing from this lookup, or with neither DisplayName nor UserName, are shown as
        // Unknown.
        var ownerNames = await _context.Users
            .Where(u => ownerIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.DisplayName ?? u.UserName ?? "Unknown", ct);

        // Get current user's memberships for these groups
        var myMemberships = await _context.TrainingStudyGroupMembers
            .Where(m => m.UserId == userId && m.DeletedAt == null && groups.Select(g => g.Id).Contains(m.StudyGroupId))
            .ToDictionaryAsync(m => m.StudyGroupId, m => m, ct);

        // myMemberships was built with ToDictionaryAsync, which throws on a duplicate key, so this
        // relies on at most one non-deleted membership per user and group.
        var dtos = groups.Select(g =>
        {
            // TryGetValue leaves membership null for groups the user has not joined, as with every
            // group listed under Discover.
            myMemberships.TryGetValue(g.Id, out var membership);
            return new StudyGroupDto
            {
                Id = g.Id,
                Name = g.Name,
                Description = g.Description,
                OwnerName = ownerNames.GetValueOrDefault(g.OwnerId, "Unknown"),
                CertificationName = g.CertificationDefinition?.Name,
                CertificationCode = g.CertificationDefinition?.Code,
                MemberCount = g.MemberCount,
                MaxMembers = g.MaxMembers,
                IsPublic = g.IsPublic,
                Status = g.Status,
                TotalXpEarned = g.TotalXpEarned,
                IsMember = membership != null,
                IsOwner = g.OwnerId == userId,
                MyRole = membership?.Role,
                MyXpContributed = membership?.XpContributed,
                MyModulesCompleted = membership?.ModulesCompleted,
                CreatedAt = g.CreatedAt
            };
        }).ToList();

        return new StudyGroupsDto
        {
            Groups = dtos,
            TotalCount = totalCount,
            MyGroupCount = myMembershipGroupIds.Count
        };
    }
}
