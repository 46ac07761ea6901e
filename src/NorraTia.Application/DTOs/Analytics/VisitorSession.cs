namespace NorraTia.Application.DTOs.Analytics;

/// <summary>
/// One visitor session within the analytics range.
/// </summary>
public class VisitorSession
{
    public string SessionId { get; set; } = string.Empty;
    public DateTime StartedAt { get; set; }
    public TimeSpan Duration { get; set; }
    public int PageViews { get; set; }
}
