namespace NorraTia.Application.DTOs.Dashboard;

/// <summary>
/// A user's saved dashboard arrangement and its active widgets.
/// </summary>
public class UserDashboardLayoutDto
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public Guid OrganizationId { get; set; }
    public string LayoutData { get; set; } = string.Empty;
    public List<string> ActiveWidgets { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
