using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Feedback;

/// <summary>
/// Query to get bug reports for an organization with filtering and pagination
/// </summary>
public class GetBugReportsQuery : IQuery<GetBugReportsResult>
{
    /// <summary>
    /// Organization ID to filter by (optional - null means all organizations for global admins)
    /// </summary>
    public Guid? OrganizationId { get; set; }

    /// <summary>
    /// Include all organizations (for global admin use)
    /// </summary>
    public bool IncludeAllOrganizations { get; set; }

    /// <summary>
    /// Filter by status (optional)
    /// </summary>
    public string? Status { get; set; }

    /// <summary>
    /// Filter by category (optional)
    /// </summary>
    public string? Category { get; set; }

    /// <summary>
    /// Filter by severity (optional)
    /// </summary>
    public string? Severity { get; set; }

    /// <summary>
    /// Filter by assigned user (optional)
    /// </summary>
    public Guid? AssignedToUserId { get; set; }

    /// <summary>
    /// Filter by reporter user (optional)
    /// </summary>
    public Guid? ReportedByUserId { get; set; }

    /// <summary>
    /// Search term for title or description
    /// </summary>
    public string? SearchTerm { get; set; }

    /// <summary>
    /// Page number (1-based)
    /// </summary>
    public int Page { get; set; } = 1;

    /// <summary>
    /// Items per page
    /// </summary>
    public int PageSize { get; set; } = 20;

    /// <summary>
    /// Sort field
    /// </summary>
    public string SortBy { get; set; } = "CreatedAt";

    /// <summary>
    /// Sort descending
    /// </summary>
    public bool SortDescending { get; set; } = true;
}
