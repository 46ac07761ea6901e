using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Feedback;

/// <summary>
/// Query for admin dashboard feedback overview
/// </summary>
public class GetFeedbackOverviewQuery : IQuery<GetFeedbackOverviewResult>
{
    /// <summary>
    /// Optional organization scope. It is carried alongside IncludeAllOrganizations.
    /// </summary>
    public Guid? OrganizationId { get; set; }
    public bool IncludeAllOrganizations { get; set; }
    /// <summary>
    /// Optional range bounds. Either may be null to leave that side open.
    /// </summary>
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
}

/// <summary>
/// Result for feedback overview
/// </summary>
public class GetFeedbackOverviewResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    public FeedbackOverviewDto? Overview { get; set; }
}
