/*
 * Defines the request, result and DTO shapes for a user's puzzle attempt history. The query
 * filters by user, puzzle type, date range and success, with a row limit. The result carries a
 * success flag with an optional error message, the attempt rows, and aggregate statistics grouped
 * by puzzle type and by day. Only MovesAtOptimal and CompletionRate are computed from other
 * properties; everything else is plain settable data.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.OperationsDaily;

/// <summary>
/// Query to get a user's puzzle attempt history
/// </summary>
public class GetUserPuzzleHistoryQuery : IQuery<GetUserPuzzleHistoryResult>
{
    public Guid UserId { get; set; }
    public string? PuzzleType { get; set; }
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public bool SuccessfulOnly { get; set; }
    /// <summary>
    /// When the caller does not set Limit, it is 100.
    /// </summary>
    public int Limit { get; set; } = 100;
}

/// <summary>
/// Result containing user's puzzle history and statistics
/// </summary>
public class GetUserPuzzleHistoryResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Attempts and Stats start as empty instances, so a failed result still exposes non-null
    /// collections and stats.
    /// </summary>
    public List<PuzzleAttemptHistoryDto> Attempts { get; set; } = new();
    public PuzzleHistoryStatsDto Stats { get; set; } = new();
}

/// <summary>
/// DTO for individual puzzle attempt in history
/// </summary>
public class PuzzleAttemptHistoryDto
{
    public Guid Id { get; set; }
    public Guid PuzzleId { get; set; }
    public int PuzzleNumber { get; set; }
    public string PuzzleType { get; set; } = string.Empty;
    public int DifficultyLevel { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public bool WasSuccessful { get; set; }
    public int MovesTaken { get; set; }
    public int OptimalMoves { get; set; }
    public decimal CompletionTimeSeconds { get; set; }
    public int PointsEarned { get; set; }
    public int TimeBonusPoints { get; set; }
    public int MoveBonusPoints { get; set; }
    public int StreakBonusPoints { get; set; }
    public int FirstCompletionBonus { get; set; }
    public int? LeaderboardRank { get; set; }
    public int HintsUsed { get; set; }
    /// <summary>
    /// This is true only for successful attempts that use no more than the optimal move count. For
    /// example, 12 moves against an optimum of 12 counts, but a failed attempt never does.
    /// </summary>
    public bool MovesAtOptimal => WasSuccessful && MovesTaken <= OptimalMoves;
}

/// <summary>
/// DTO for user's puzzle statistics
/// </summary>
public class PuzzleHistoryStatsDto
{
    public int TotalAttempts { get; set; }
    public int TotalCompleted { get; set; }
    public int TotalPoints { get; set; }
    public int HighestScore { get; set; }
    public decimal FastestTimeSeconds { get; set; }
    public int BestLeaderboardRank { get; set; }
    public int PerfectSolves { get; set; }
    public Dictionary<string, PuzzleTypeStatsDto> ByPuzzleType { get; set; } = new();
    /// <summary>
    /// Keys are full DateTime values, so a key with a time part is a different entry from the same
    /// day's midnight key.
    /// </summary>
    public Dictionary<DateTime, DayActivityDto> ActivityByDay { get; set; } = new();
}

/// <summary>
/// DTO for stats by puzzle type
/// </summary>
public class PuzzleTypeStatsDto
{
    public string Type { get; set; } = string.Empty;
    public int Completed { get; set; }
    public int Total { get; set; }
    /// <summary>
    /// This gives a percentage from 0 to 100. The cast to decimal comes before the division, so 3
    /// completed out of 4 gives 75 rather than 0 from integer division. When Total is 0, it returns
    /// 0 instead of dividing by zero.
    /// </summary>
    public decimal CompletionRate => Total > 0 ? (decimal)Completed / Total * 100 : 0;
}

/// <summary>
/// DTO for daily activity
/// </summary>
public class DayActivityDto
{
    public DateTime Date { get; set; }
    public int Points { get; set; }
    public bool Completed { get; set; }
    public int AttemptsCount { get; set; }
}
