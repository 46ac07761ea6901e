namespace NorraTia.Application.DTOs.Dashboard;

/// <summary>
/// One entry of an organization's recent activity feed (item added, photo uploaded, maintenance done).
/// </summary>
public class ActivityDto
{
    public string Type { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
}
