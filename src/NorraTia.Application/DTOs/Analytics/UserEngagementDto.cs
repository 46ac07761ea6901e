/*
 * Holds engagement figures: active users, average session duration, bounce rate and page views per
 * session.
 */
namespace NorraTia.Application.DTOs.Analytics;

public class UserEngagementDto
{
    public int ActiveUsers { get; set; }
    public double AverageSessionDuration { get; set; }
    public double BounceRate { get; set; }
    public int PageViewsPerSession { get; set; }
}
