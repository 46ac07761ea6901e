using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Feedback;

/// <summary>
/// Query to get a single bug report by ID
/// </summary>
public class GetBugReportByIdQuery : IQuery<GetBugReportByIdResult>
{
    /// <summary>
    /// Bug report ID
    /// </summary>
    public Guid BugReportId { get; set; }

    /// <summary>
    /// Organization ID (optional - if provided, validates ownership)
    /// </summary>
    public Guid? OrganizationId { get; set; }

    /// <summary>
    /// Include all organizations (for admin use)
    /// </summary>
    public bool IncludeAllOrganizations { get; set; }

    /// <summary>
    /// Whether to include detailed debugging context
    /// </summary>
    public bool IncludeDetailedContext { get; set; } = true;
}
