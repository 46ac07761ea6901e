using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Blog;

/// <summary>
/// Command to send weekly blog digest to all subscribers.
/// </summary>
public class SendBlogDigestCommand : ICommand<SendBlogDigestResult>
{
    /// <summary>
    /// Number of days to look back for new posts (default 7 for weekly).
    /// </summary>
    public int LookbackDays { get; set; } = 7;
}

/// <summary>
/// Result of sending blog digest.
/// </summary>
public class SendBlogDigestResult
{
    /// <summary>
    /// Success is false when the digest run as a whole failed. ErrorMessage then holds the reason.
    /// </summary>
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public int PostsCount { get; set; }
    /// <summary>
    /// Errors counts failed sends. A run can report Success while Errors is above zero.
    /// </summary>
    public int SubscribersProcessed { get; set; }
    public int EmailsSent { get; set; }
    public int Errors { get; set; }
}
