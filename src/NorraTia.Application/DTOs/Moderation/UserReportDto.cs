namespace NorraTia.Application.DTOs.Moderation;

/// <summary>
/// A user's report against another user or their content, with the names of the people involved
/// and the review outcome.
/// </summary>
public class UserReportDto
{
    public Guid Id { get; set; }
    public Guid ReportingUserId { get; set; }
    public string ReportingUserName { get; set; } = string.Empty;
    public Guid? ReportedUserId { get; set; }
    public string ReportedUserName { get; set; } = string.Empty;
    public Guid? ReportedContentId { get; set; }
    public string? ReportedContentType { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string? Details { get; set; }
    public string Status { get; set; } = string.Empty;
    public Guid? ReviewedBy { get; set; }
    public string? ReviewerName { get; set; }
    public DateTime? ReviewedAt { get; set; }
    public string? ActionTaken { get; set; }
    public string? ReviewNotes { get; set; }
    public DateTime CreatedAt { get; set; }
}
