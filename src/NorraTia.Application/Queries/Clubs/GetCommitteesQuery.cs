using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Clubs;

/// <summary>
/// Query to get all committees for the current organization
/// </summary>
public class GetCommitteesQuery : IQuery<GetCommitteesResult>
{
    /// <summary>
    /// When false, only committees with IsActive set are returned.
    /// </summary>
    public bool IncludeInactive { get; set; } = false;
}

/// <summary>
/// Result containing list of committees
/// </summary>
public class GetCommitteesResult
{
    /// <summary>
    /// When false, ErrorMessage holds the reason and Committees is left empty.
    /// </summary>
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    public List<CommitteeDto> Committees { get; set; } = new();
}

/// <summary>
/// Committee DTO for query results
/// </summary>
public class CommitteeDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? MeetingSchedule { get; set; }
    public decimal? Budget { get; set; }
    public bool IsActive { get; set; }
    public int SortOrder { get; set; }

    public Guid? ChairId { get; set; }
    public string? ChairName { get; set; }
    public Guid? ViceChairId { get; set; }
    public string? ViceChairName { get; set; }

    /// <summary>
    /// Counts only members whose LeftAt is null.
    /// </summary>
    public int MemberCount { get; set; }
}
