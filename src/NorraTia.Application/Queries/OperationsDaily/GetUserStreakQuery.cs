/*
 * Reads a user's streak through the streak tracking service and flattens it into a result object
 * for the caller. The handler first fetches the streak record with the service's get-or-create
 * call, then asks separately whether the streak is at risk. It also adds a multiplier and a list
 * of milestone day counts derived from the record's flags. An exception from any of these calls is
 * logged and returned as a result with Success false and an error message.
 */
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Queries.OperationsDaily;

/// <summary>
/// Query to get a user's current streak information
/// </summary>
public class GetUserStreakQuery : IQuery<GetUserStreakResult>
{
    public Guid UserId { get; set; }
}

/// <summary>
/// Result of the GetUserStreakQuery
/// </summary>
public class GetUserStreakResult
{
    public bool Success { get; set; }
    public int CurrentStreak { get; set; }
    public int BestStreak { get; set; }
    public DateTime? CurrentStreakStartDate { get; set; }
    public DateTime? LastCompletionDate { get; set; }
    public int TotalPuzzlesCompleted { get; set; }
    public int TotalPointsEarned { get; set; }
    public int StreakFreezeCount { get; set; }
    public bool IsStreakAtRisk { get; set; }
    public decimal StreakMultiplier { get; set; }
    /// <summary>
    /// Initialized so the failure result still carries an empty list rather than null.
    /// </summary>
    public List<int> MilestonesDaysReached { get; set; } = new();
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for GetUserStreakQuery
/// </summary>
public class GetUserStreakQueryHandler : IQueryHandler<GetUserStreakQuery, GetUserStreakResult>
{
    private readonly IStreakTrackingService _streakService;
    private readonly ILogger<GetUserStreakQueryHandler> _logger;

    public GetUserStreakQueryHandler(
        IStreakTrackingService streakService,
        ILogger<GetUserStreakQueryHandler> logger)
    {
        _streakService = streakService;
        _logger = logger;
    }

    public async Task<GetUserStreakResult> HandleAsync(GetUserStreakQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            var streak = await _streakService.GetOrCreateStreakAsync(query.UserId, cancellationToken);
            var isAtRisk = await _streakService.IsStreakAtRiskAsync(query.UserId, cancellationToken);

            // Milestones are checked in ascending order, so the list comes out sorted; for
            // example, a record with the 7- and 30-day flags set but not the 100-day flag yields
            // [7, 30].
            var milestones = new List<int>();
            if (streak.Has7DayStreak) milestones.Add(7);
            if (streak.Has30DayStreak) milestones.Add(30);
            if (streak.Has100DayStreak) milestones.Add(100);

            return new GetUserStreakResult
            {
                Success = true,
                CurrentStreak = streak.CurrentStreak,
                BestStreak = streak.BestStreak,
                CurrentStreakStartDate = streak.CurrentStreakStartDate,
                LastCompletionDate = streak.LastCompletionDate,
                TotalPuzzlesCompleted = streak.TotalPuzzlesCompleted,
                TotalPointsEarned = streak.TotalPointsEarned,
                StreakFreezeCount = streak.StreakFreezeCount,
                IsStreakAtRisk = isAtRisk,
                StreakMultiplier = streak.GetStreakMultiplier(),
                MilestonesDaysReached = milestones
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching streak for user {UserId}", query.UserId);
            // Only Success and ErrorMessage are set, so CurrentStreak, BestStreak,
            // StreakMultiplier and the other numbers stay at 0 and the dates stay null; callers
            // should check Success before reading them.
            return new GetUserStreakResult
            {
                Success = false,
                ErrorMessage = "Failed to retrieve streak information"
            };
        }
    }
}
