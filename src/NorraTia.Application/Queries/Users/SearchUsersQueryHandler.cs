/*
 * Searches email-confirmed users with a case-insensitive substring match on display name, first
 * name, last name, username or email, and returns at most 50 results ordered by name. When an
 * organization ID is given, active memberships (those with no DeletedAt) are loaded first. They
 * either limit the search to members or, with IncludeNonMembers, only tag each result with
 * membership and role. The database filter, limit and projection run first, and the tagging and
 * members-first reordering happen afterwards in memory. A short term or any exception returns the
 * result object without users set by this method.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Users;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Users;

public class SearchUsersQueryHandler : IQueryHandler<SearchUsersQuery, SearchUsersResult>
{
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly IApplicationDbContext _context;
    private readonly ILogger<SearchUsersQueryHandler> _logger;

    public SearchUsersQueryHandler(
        UserManager<ApplicationUser> userManager,
        IApplicationDbContext context,
        ILogger<SearchUsersQueryHandler> logger)
    {
        _userManager = userManager;
        _context = context;
        _logger = logger;
    }

    public async Task<SearchUsersResult> HandleAsync(SearchUsersQuery query, CancellationToken cancellationToken = default)
    {
        var result = new SearchUsersResult();

        // Validation
        if (string.IsNullOrWhiteSpace(query.SearchTerm) || query.SearchTerm.Length < 2)
        {
            _logger.LogDebug("Search term too short: {SearchTerm}", query.SearchTerm);
            return result;
        }

        // Out-of-range limits are clamped, not rejected: 0 becomes 1 and 200 becomes 50.
        var limit = Math.Clamp(query.Limit, 1, 50);
        var searchTerm = query.SearchTerm.ToLowerInvariant().Trim();

        try
        {
            // Build base query for users
            var usersQuery = _userManager.Users
                .Where(u => u.EmailConfirmed) // Only confirmed users
                .Where(u =>
                    (u.DisplayName != null && u.DisplayName.ToLower().Contains(searchTerm)) ||
                    (u.FirstName != null && u.FirstName.ToLower().Contains(searchTerm)) ||
                    (u.LastName != null && u.LastName.ToLower().Contains(searchTerm)) ||
                    (u.UserName != null && u.UserName.ToLower().Contains(searchTerm)) ||
                    (u.Email != null && u.Email.ToLower().Contains(searchTerm)));

            // If organization context, get org members for flagging
            HashSet<Guid>? orgMemberIds = null;
            // Both stay null when no organization ID is given, and that is what skips the tagging
            // block after the query runs.
            Dictionary<Guid, string>? orgMemberRoles = null;

            if (query.OrganizationId.HasValue)
            {
                var members = await _context.OrganizationMemberships
                    .Where(m => m.OrganizationId == query.OrganizationId.Value && m.DeletedAt == null)
                    .Select(m => new { m.UserId, m.Role })
                    .ToListAsync(cancellationToken);

                orgMemberIds = members.Select(m => m.UserId).ToHashSet();
                // ToDictionary throws on a repeated UserId, and the catch below then returns no
                // users for the whole search.
                orgMemberRoles = members.ToDictionary(m => m.UserId, m => m.Role.ToString());

                // If not including non-members, filter to org members only
                if (!query.IncludeNonMembers)
                {
                    // EF Core translates Contains on the captured set into an IN test against the
                    // loaded member IDs.
                    usersQuery = usersQuery.Where(u => orgMemberIds.Contains(u.Id));
                }
            }

            // Execute with projection
            var users = await usersQuery
                .OrderBy(u => u.DisplayName ?? u.FirstName ?? u.UserName)
                .Take(limit)
                .Select(u => new UserSearchResultDto
                {
                    Id = u.Id,
                    DisplayName = u.DisplayName ?? $"{u.FirstName} {u.LastName}".Trim(),
                    Email = u.Email ?? string.Empty,
                    PhotoUrl = u.ProfileImageUrl ?? u.ProfilePictureUrl,
                    Username = u.UserName
                })
                .ToListAsync(cancellationToken);

            // Apply org membership flags
            if (orgMemberIds != null && orgMemberRoles != null)
            {
                // The limit was already applied in name order, so with IncludeNonMembers, members
                // beyond the first limit matches are never fetched; the reordering below only
                // moves rows already loaded.
                foreach (var user in users)
                {
                    user.IsOrganizationMember = orgMemberIds.Contains(user.Id);
                    if (user.IsOrganizationMember && orgMemberRoles.TryGetValue(user.Id, out var role))
                    {
                        user.OrganizationRole = role;
                    }
                }

                // Sort org members first, then alphabetically by name
                users = users
                    .OrderByDescending(u => u.IsOrganizationMember)
                    .ThenBy(u => u.DisplayName)
                    .ToList();
            }

            result.Users = users;
            // TotalCount is the number of users returned, capped by the limit, not the number of
            // matches in the database.
            result.TotalCount = users.Count;

            _logger.LogDebug(
                "User search for '{SearchTerm}' returned {Count} results (OrgId: {OrgId})",
                query.SearchTerm, result.TotalCount, query.OrganizationId);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error searching users for term '{SearchTerm}'", query.SearchTerm);
            return result;
        }
    }
}
