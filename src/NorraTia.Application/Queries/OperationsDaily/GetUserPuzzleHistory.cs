using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.OperationsDaily;

/// <summary>
/// Query to get a user's operations daily puzzle history
/// </summary>
public class GetUserPuzzleHistoryQuery : IQuery<GetUserPuzzleHistoryResult>
{
    /// <summary>
    /// The user ID to get history for
    /// </summary>
    public Guid UserId { get; set; }
    
    /// <summary>
    /// Optional: Filter by puzzle type
    /// </summary>
    public string? PuzzleType { get; set; }
    
    /// <summary>
    /// Optional: Filter by date range (from)
    /// </summary>
    public DateTime? FromDate { get; set; }
    
    /// <summary>
    /// Optional: Filter by date range (to)
    /// </summary>
    public DateTime? ToDate { get; set; }
    
    /// <summary>
    /// Optional: Only get successful attempts
    /// </summary>
    public bool SuccessfulOnly { get; set; }
    
    /// <summary>
    /// Number of records to return (pagination)
    /// </summary>
    public int Limit { get; set; } = 50;
}

/// <summary>
/// Result containing user's puzzle history
/// </summary>
public class GetUserPuzzleHistoryResult
{
    /// <summary>
    /// Whether the query was successful
    /// </summary>
    public bool Success { get; set; }
    
    /// <summary>
    /// List of puzzle attempts
    /// </summary>
    public List<PuzzleAttemptHistoryDto> Attempts { get; set; } = new();
    
    /// <summary>
    /// Statistics about the history
    /// </summary>
    public PuzzleHistoryStatsDto? Stats { get; set; }
    
    /// <summary>
    /// Error message if query failed
    /// </summary>
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// DTO for a single puzzle attempt in history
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
    /// <summary>
    /// Null times from storage arrive here as 0.
    /// </summary>
    public decimal CompletionTimeSeconds { get; set; }
    public int PointsEarned { get; set; }
    public int TimeBonusPoints { get; set; }
    public int MoveBonusPoints { get; set; }
    public int StreakBonusPoints { get; set; }
    public int FirstCompletionBonus { get; set; }
    public int? LeaderboardRank { get; set; }
    public int HintsUsed { get; set; }
    /// <summary>
    /// True when the moves taken equal the puzzle's optimal count, whether or not the attempt
    /// succeeded, so a failed attempt can still count here.
    /// </summary>
    public bool MovesAtOptimal => MovesTaken == OptimalMoves;
}

/// <summary>
/// Statistics about user's puzzle history
/// </summary>
public class PuzzleHistoryStatsDto
{
    public int TotalAttempts { get; set; }
    public int TotalCompleted { get; set; }
    public int TotalPoints { get; set; }
    public int HighestScore { get; set; }
    /// <summary>
    /// Stays 0 when no successful attempt has a positive completion time, so 0 means no time was
    /// recorded rather than an instant solve.
    /// </summary>
    public decimal FastestTimeSeconds { get; set; }
    /// <summary>
    /// Falls back to 999 when no fetched attempt has a rank, so callers must not read 999 as a real
    /// position.
    /// </summary>
    public int BestLeaderboardRank { get; set; }
    /// <summary>
    /// Counted from MovesAtOptimal on every fetched attempt, successful or not.
    /// </summary>
    public int PerfectSolves { get; set; } // Where MovesTaken == OptimalMoves
    public Dictionary<string, PuzzleTypeStatsDto> ByPuzzleType { get; set; } = new();
    /// <summary>
    /// Keyed by the UTC calendar date of CompletedAt; only days inside the last thirty days that
    /// have a completed attempt appear, with no entries for empty days.
    /// </summary>
    public Dictionary<DateTime, DayActivityDto> ActivityByDay { get; set; } = new();
}

/// <summary>
/// Per-type counts; Total includes failed attempts, Completed only successful ones.
/// </summary>
public class PuzzleTypeStatsDto
{
    public string Type { get; set; } = string.Empty;
    public int Completed { get; set; }
    public int Total { get; set; }
}

/// <summary>
/// Completed is true if any attempt that day succeeded, while Points and AttemptsCount cover every
/// attempt finished that day.
/// </summary>
public class DayActivityDto
{
    public DateTime Date { get; set; }
    public int Points { get; set; }
    public bool Completed { get; set; }
    public int AttemptsCount { get; set; }
}
