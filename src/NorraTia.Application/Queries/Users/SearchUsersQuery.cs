using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Users;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Users;

/// <summary>
/// Query to search for users within an organization.
/// </summary>
public class SearchUsersQuery : IQuery<SearchUsersResult>
{
    /// <summary>
    /// The organization ID to search within.
    /// </summary>
    public Guid? OrganizationId { get; set; }

    /// <summary>
    /// The search term to match against users.
    /// </summary>
    public string SearchTerm { get; set; } = string.Empty;

    /// <summary>
    /// Maximum number of results to return.
    /// </summary>
    public int Limit { get; set; } = 10;

    /// <summary>
    /// Whether to include users who are not members of the organization.
    /// </summary>
    public bool IncludeNonMembers { get; set; } = true;
}

/// <summary>
/// Result containing a list of matching users.
/// </summary>
public class SearchUsersResult
{
    /// <summary>
    /// Starts as an empty list, so callers get no results rather than null when nothing is
    /// assigned.
    /// </summary>
    public List<UserSearchResultDto> Users { get; set; } = new();
    /// <summary>
    /// Stored apart from Users, so it need not equal Users.Count.
    /// </summary>
    public int TotalCount { get; set; }
}
