using NorraTia.Application.DTOs.Feedback;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Feedback;

/// <summary>
/// Request for NPS/CSAT analytics, optionally limited to an organisation and a date range.
/// </summary>
public class GetSurveyAnalyticsQuery : IQuery<GetSurveyAnalyticsResult>
{
    public Guid? OrganizationId { get; set; }
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public bool IncludeAllOrganizations { get; set; }
    public bool IncludeTrends { get; set; }
}

public class GetSurveyAnalyticsResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    public SurveyAnalyticsDto? Analytics { get; set; }
}
