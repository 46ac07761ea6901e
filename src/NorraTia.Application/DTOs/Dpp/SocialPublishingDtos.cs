namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// Outcome of publishing one social post.
/// </summary>
public class DppPublishResult
{
}

/// <summary>
/// Posts published together across several platforms.
/// </summary>
public class CrossPostGroup
{
}

/// <summary>
/// Scheduled and published post counts over a calendar range.
/// </summary>
public class ContentCalendarSummary
{
}
