using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Feedback;

/// <summary>
/// Query to check if a user is eligible to see an NPS survey.
/// </summary>
public class CheckSurveyEligibilityQuery : IQuery<CheckSurveyEligibilityResult>
{
    public Guid OrganizationId { get; set; }
    public Guid UserId { get; set; }
    /// <summary>
    /// Defaults to "nps" when the caller does not set a type.
    /// </summary>
    public string SurveyType { get; set; } = "nps";
    public string? TriggerContext { get; set; }
}

/// <summary>
/// Result of the survey eligibility check.
/// </summary>
public class CheckSurveyEligibilityResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// ShouldShowSurvey carries the answer itself, while IsSuccess and ErrorMessage report whether
    /// the check could run at all.
    /// </summary>
    public bool ShouldShowSurvey { get; set; }
    public string? Reason { get; set; }
    public DateTime? NextEligibleDate { get; set; }
    public int? DaysUntilEligible { get; set; }
}
