using NorraTia.Application.DTOs.Training;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Training;

/// <summary>
/// Query to get user's training progress across all modules/courses.
/// </summary>
public class GetUserProgressQuery : IQuery<UserProgressDto>
{
    /// <summary>
    /// User ID to get progress for. If null, uses current user.
    /// </summary>
    public Guid? UserId { get; set; }

    /// <summary>
    /// Filter by category (optional).
    /// </summary>
    public string? Category { get; set; }

    /// <summary>
    /// Include courses that are in progress.
    /// </summary>
    public bool IncludeInProgress { get; set; } = true;

    /// <summary>
    /// Include completed courses.
    /// </summary>
    public bool IncludeCompleted { get; set; } = true;

    /// <summary>
    /// Include recent module progress.
    /// </summary>
    public bool IncludeRecentModules { get; set; } = true;

    /// <summary>
    /// Maximum number of recent modules to include.
    /// </summary>
    public int RecentModuleLimit { get; set; } = 5;
}
