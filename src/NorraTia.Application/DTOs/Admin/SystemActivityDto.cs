namespace NorraTia.Application.DTOs.Admin;

/// <summary>
/// A sign-up, subscription or organization event in the admin dashboard feed.
/// </summary>
public class SystemActivityDto
{
    public string Level { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
}

/// <summary>
/// An admin dashboard alert about subscriptions; Id is the alert's fixed number.
/// </summary>
public class SystemAlertDto
{
    public int Id { get; set; }
    public string Severity { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
}
