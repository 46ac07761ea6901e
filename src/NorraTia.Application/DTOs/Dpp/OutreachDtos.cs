namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// Details for a new outreach campaign; sequence and schedule are optional.
/// </summary>
public class CreateOutreachCampaignDto
{
    public Guid OrganizationId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public Guid? SequenceId { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
}

/// <summary>
/// Details for a new outreach email sequence.
/// </summary>
public class CreateSequenceDto
{
    public Guid OrganizationId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
}

/// <summary>
/// One email step of an outreach sequence, sent DelayDays after the previous one.
/// </summary>
public class CreateSequenceStepDto
{
    public int Order { get; set; }
    public string EmailSubject { get; set; } = string.Empty;
    public string EmailBody { get; set; } = string.Empty;
    public int DelayDays { get; set; } = 1;
}
