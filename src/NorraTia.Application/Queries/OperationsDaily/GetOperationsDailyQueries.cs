/*
 * Builds the read models for the daily operations area: a newspaper-style daily brief, puzzle
 * leaderboards, a single puzzle with the caller's own attempt data, and the result shapes for
 * puzzle statistics. Handlers read either through IApplicationDbContext or through
 * ILeaderboardService, then map rows into result objects. The brief and leaderboard handlers catch
 * every exception, log it, and return a result with Success set to false instead of throwing. The
 * brief handler fills in its numeric stats first, and GenerateDispatch then derives the headline
 * and body from those stored values, so that order has to be kept.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;


using NorraTia.Application.DTOs;

namespace NorraTia.Application.Queries.OperationsDaily;

#region Get Daily Brief

/// <summary>
/// Carries both the generated text and the raw counts it was derived from; on failure only Success
/// and ErrorMessage are set and every other member keeps its default.
/// </summary>
public class GetDailyBriefResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }

    // Newspaper content
    public string Headline { get; set; } = string.Empty;
    /// <summary>
    /// Sentences joined with ". " and ending in a period, or a fixed prompt when there is nothing
    /// to report.
    /// </summary>
    public string DispatchBody { get; set; } = string.Empty;
    public string ReporterName { get; set; } = string.Empty;
    /// <summary>
    /// Full month name, unpadded day and four-digit year, rendered with the current culture's month
    /// names.
    /// </summary>
    public string DateLine { get; set; } = string.Empty;

    // Underlying stats
    public int TotalItems { get; set; }
    /// <summary>
    /// Counted from UTC midnight of the current day, not the user's local midnight.
    /// </summary>
    public int ItemsAddedToday { get; set; }
    /// <summary>
    /// Counted from seven days before today's UTC midnight, so it includes today's additions and
    /// spans parts of eight calendar days.
    /// </summary>
    public int ItemsAddedThisWeek { get; set; }
    public int CurrentStreak { get; set; }
    public int TotalPoints { get; set; }
    public int AchievementCount { get; set; }
    public int PhotoCount { get; set; }
    /// <summary>
    /// Sum over items that have a CurrentValue; unvalued items add nothing rather than counting as
    /// zero-valued entries.
    /// </summary>
    public decimal CollectionValue { get; set; }
    public bool HasActiveWager { get; set; }
    /// <summary>
    /// Zero whenever HasActiveWager is false.
    /// </summary>
    public int WagerDaysRemaining { get; set; }
}

/// <summary>
/// Issues one database query per statistic in sequence, assembles them into a result, and then
/// writes the prose fields with the static helpers below.
/// </summary>
public class GetDailyBriefQueryHandler : IQueryHandler<GetDailyBriefQuery, GetDailyBriefResult>
{
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// Supplies the organization id used for collection and photo counts and the user id used for
    /// streak, achievement and wager lookups.
    /// </summary>
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<GetDailyBriefQueryHandler> _logger;

    public GetDailyBriefQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUser,
        ILogger<GetDailyBriefQueryHandler> logger)
    {
        _context = context;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task<GetDailyBriefResult> HandleAsync(
        GetDailyBriefQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Collection-level figures are scoped to the organization, while streak, points,
            // achievements and wagers are scoped to the individual user.
            var userId = _currentUser.UserId;
            var orgId = _currentUser.OrganizationId;
            // All day boundaries below are UTC; weekAgo is derived from this truncated date, not
            // from the current instant.
            var today = DateTime.UtcNow.Date;
            var weekAgo = today.AddDays(-7);

            // Gather collection stats
            var totalItems = await _context.RollingStocks
                .CountAsync(r => r.OrganizationId == orgId && r.DeletedAt == null, cancellationToken);

            // Each query repeats the DeletedAt == null check so soft-deleted rows are excluded
            // from every count.
            var itemsAddedToday = await _context.RollingStocks
                .CountAsync(r => r.OrganizationId == orgId && r.DeletedAt == null && r.CreatedAt >= today, cancellationToken);

            var itemsAddedThisWeek = await _context.RollingStocks
                .CountAsync(r => r.OrganizationId == orgId && r.DeletedAt == null && r.CreatedAt >= weekAgo, cancellationToken);

            // The HasValue filter means only rows with a value reach the sum, so the Value
            // dereference never sees a null.
            var collectionValue = await _context.RollingStocks
                .Where(r => r.OrganizationId == orgId && r.DeletedAt == null && r.CurrentValue.HasValue)
                .SumAsync(r => r.CurrentValue!.Value, cancellationToken);

            var photoCount = await _context.Photos
                .CountAsync(p => p.OrganizationId == orgId && p.DeletedAt == null, cancellationToken);

            // Gather streak / puzzle stats
            var streak = await _context.PuzzleStreaks
                .FirstOrDefaultAsync(s => s.UserId == userId && s.DeletedAt == null, cancellationToken);

            // With no streak row for the user, both streak length and points fall back to zero.
            var currentStreak = streak?.CurrentStreak ?? 0;
            var totalPoints = streak?.TotalPointsEarned ?? 0;

            var achievementCount = await _context.UserAchievements
                .CountAsync(a => a.UserId == userId && a.DeletedAt == null, cancellationToken);

            // Check for active wager
            var activeWager = await _context.StreakWagers
                .FirstOrDefaultAsync(w => w.UserId == userId && w.Status == StreakWagerStatus.Active && w.DeletedAt == null, cancellationToken);

            // DateLine reads the clock again here and ReporterName rotates by day of year, so both
            // follow the UTC date at the moment of the call.
            var result = new GetDailyBriefResult
            {
                Success = true,
                TotalItems = totalItems,
                ItemsAddedToday = itemsAddedToday,
                ItemsAddedThisWeek = itemsAddedThisWeek,
                CurrentStreak = currentStreak,
                TotalPoints = totalPoints,
                AchievementCount = achievementCount,
                PhotoCount = photoCount,
                CollectionValue = collectionValue,
                HasActiveWager = activeWager != null,
                WagerDaysRemaining = activeWager?.DaysRemaining ?? 0,
                DateLine = DateTime.UtcNow.ToString("MMMM d, yyyy"),
                ReporterName = GetReporterName()
            };

            // Generate newspaper headline and dispatch body
            GenerateDispatch(result);

            return result;
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, ends here and becomes a failure result;
            // callers have to check Success.
            _logger.LogError(ex, "Error generating daily brief");
            return new GetDailyBriefResult
            {
                Success = false,
                ErrorMessage = "Failed to generate daily brief"
            };
        }
    }

    /// <summary>
    /// Picks the headline by priority: items added today, then a streak of seven or more, then a
    /// non-empty collection, then the empty-yard message. For example, with 0 added today, a 9-day
    /// streak and 40 items, the streak headline wins: "Streak Express: 9 Days and Counting!".
    /// </summary>
    private static void GenerateDispatch(GetDailyBriefResult result)
    {
        // Generate a headline based on context
        if (result.ItemsAddedToday > 0)
        {
            result.Headline = result.ItemsAddedToday == 1
                ? "New Arrival on the Main Line!"
                : $"{result.ItemsAddedToday} New Arrivals Roll Into the Yard!";
        }
        else if (result.CurrentStreak >= 7)
        {
            result.Headline = $"Streak Express: {result.CurrentStreak} Days and Counting!";
        }
        else if (result.TotalItems > 0)
        {
            result.Headline = $"Fleet Status: {result.TotalItems} Units Under Your Command";
        }
        else
        {
            result.Headline = "The Yard Is Ready — Time to Build Your Fleet!";
        }

        // Generate dispatch body with railroad pun narrative
        var parts = new List<string>();

        // Body fragments are appended in a fixed order; value and photo fragments only appear when
        // the roster itself is non-empty. Each plural suffix is added whenever the count is not
        // exactly 1.
        if (result.TotalItems > 0)
        {
            parts.Add($"Your roster stands at {result.TotalItems} unit{(result.TotalItems != 1 ? "s" : "")}");
            if (result.CollectionValue > 0)
            {
                // C0 formats currency with no decimal places in the current culture.
                parts.Add($"valued at {result.CollectionValue:C0}");
            }
            if (result.PhotoCount > 0)
            {
                parts.Add($"with {result.PhotoCount} photo{(result.PhotoCount != 1 ? "s" : "")} on file");
            }
        }

        // Skipped when the week's count equals today's, since every addition that week happened
        // today and the headline already reports it. Example: 3 today and 3 this week omits this
        // line; 3 today and 5 this week adds "5 new acquisitions this week".
        if (result.ItemsAddedThisWeek > 0 && result.ItemsAddedThisWeek != result.ItemsAddedToday)
        {
            parts.Add($"{result.ItemsAddedThisWeek} new acquisitions this week");
        }

        if (result.CurrentStreak > 0)
        {
            // Streak wording bands are 14 or more "blazing", 7 to 13 "strong", and 1 to 6
            // "building".
            var streakPun = result.CurrentStreak >= 14 ? "blazing" : result.CurrentStreak >= 7 ? "strong" : "building";
            parts.Add($"Your {streakPun} {result.CurrentStreak}-day streak holds steady");
        }

        if (result.HasActiveWager)
        {
            parts.Add($"Active wager: {result.WagerDaysRemaining} day{(result.WagerDaysRemaining != 1 ? "s" : "")} remaining");
        }

        if (result.AchievementCount > 0)
        {
            parts.Add($"{result.AchievementCount} achievement{(result.AchievementCount != 1 ? "s" : "")} earned");
        }

        if (result.TotalPoints > 0)
        {
            // N0 adds group separators and drops decimals, so 12500 becomes "12,500 XP
            // accumulated" under an English culture.
            parts.Add($"{result.TotalPoints:N0} XP accumulated");
        }

        // Fragments are joined as written, so a roster of 1 valued at 300 gives "Your roster
        // stands at 1 unit. valued at $300." under a US culture.
        result.DispatchBody = parts.Count > 0
            ? string.Join(". ", parts) + "."
            : "No dispatches to report. Add your first item to get started!";
    }

    /// <summary>
    /// DayOfYear runs from 1 to 366, and taking it modulo the five names gives an index from 0 to
    /// 4. For example, day 12 gives 12 % 5 = 2, which is "The Yardmaster".
    /// </summary>
    private static string GetReporterName()
    {
        var names = new[]
        {
            "Casey Jones Jr.",
            "Dispatcher McGee",
            "The Yardmaster",
            "Ol' Brass Hat",
            "Telegraph Tim"
        };
        var dayIndex = DateTime.UtcNow.DayOfYear % names.Length;
        return names[dayIndex];
    }
}

#endregion

#region Get Daily Puzzle Leaderboard

/// <summary>
/// Limit defaults to 100 and is passed straight to Take.
/// </summary>
public class GetDailyPuzzleLeaderboardQuery : IQuery<List<DailyPuzzleLeaderboardEntryDto>>
{
    public Guid PuzzleId { get; set; }
    public int Limit { get; set; } = 100;
}

public class GetDailyPuzzleLeaderboardQueryHandler : IQueryHandler<GetDailyPuzzleLeaderboardQuery, List<DailyPuzzleLeaderboardEntryDto>>
{
    private readonly IApplicationDbContext _context;

    public GetDailyPuzzleLeaderboardQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<List<DailyPuzzleLeaderboardEntryDto>> HandleAsync(GetDailyPuzzleLeaderboardQuery query, CancellationToken cancellationToken = default)
    {
        // Includes User so the name can be mapped, and keeps only successful attempts flagged as
        // the user's best. Entries are ordered by points descending, with faster completion time
        // breaking ties.
        var attempts = await _context.DailyPuzzleAttempts
            .Include(a => a.User)
            .Where(a => a.PuzzleId == query.PuzzleId
                && a.WasSuccessful
                && a.IsBestAttempt
                && a.DeletedAt == null)
            .OrderByDescending(a => a.PointsEarned)
            .ThenBy(a => a.CompletionTimeSeconds)
            .Take(query.Limit)
            .ToListAsync(cancellationToken);

        // Ranks are assigned in memory in list order, so tied entries still get distinct ranks.
        // For example, two 500-point entries at 40s and 55s become ranks 1 and 2.
        var rank = 1;
        // A missing completion time maps to 0, and a missing CompletedAt maps to the current UTC
        // time at mapping.
        return attempts.Select(a => new DailyPuzzleLeaderboardEntryDto
        {
            Rank = rank++,
            UserId = a.UserId,
            UserName = a.User.UserName ?? "Unknown",
            PointsEarned = a.PointsEarned,
            MovesTaken = a.MovesTaken,
            CompletionTimeSeconds = a.CompletionTimeSeconds ?? 0,
            TimeBonusPoints = a.TimeBonusPoints,
            MoveBonusPoints = a.MoveBonusPoints,
            StreakBonusPoints = a.StreakBonusPoints,
            FirstCompletionBonus = a.FirstCompletionBonus,
            CompletedAt = a.CompletedAt ?? DateTime.UtcNow,
            StreakAtAttempt = a.StreakAtAttempt
        }).ToList();
    }
}

#endregion

#region Get Leaderboard

/// <summary>
/// LeaderboardType is matched case-insensitively against daily, weekly, monthly and alltime;
/// PuzzleId is only needed for daily.
/// </summary>
public class GetLeaderboardQuery : IQuery<GetLeaderboardResult>
{
    public Guid? PuzzleId { get; set; }
    public Guid? CurrentUserId { get; set; }
    public string LeaderboardType { get; set; } = "Daily";
    public int Limit { get; set; } = 100;
}

public class GetLeaderboardResult
{
    public bool Success { get; set; }
    public string LeaderboardType { get; set; } = string.Empty;
    /// <summary>
    /// Fully qualified because a different LeaderboardEntryDto is declared later in this namespace
    /// and would otherwise take precedence.
    /// </summary>
    public List<NorraTia.Application.Interfaces.LeaderboardEntryDto> Entries { get; set; } = new();
    public UserRankResult? CurrentUserRank { get; set; }
    public DateTime? RefreshTime { get; set; }
    public string? ErrorMessage { get; set; }
}

public class GetLeaderboardQueryHandler : IQueryHandler<GetLeaderboardQuery, GetLeaderboardResult>
{
    private readonly ILeaderboardService _leaderboardService;
    private readonly Microsoft.Extensions.Logging.ILogger<GetLeaderboardQueryHandler> _logger;

    public GetLeaderboardQueryHandler(
        ILeaderboardService leaderboardService,
        Microsoft.Extensions.Logging.ILogger<GetLeaderboardQueryHandler> logger)
    {
        _leaderboardService = leaderboardService;
        _logger = logger;
    }

    public async Task<GetLeaderboardResult> HandleAsync(GetLeaderboardQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            List<NorraTia.Application.Interfaces.LeaderboardEntryDto> entries;

            // Lower-casing lets "AllTime", "ALLTIME" and "alltime" all reach the same case.
            switch (query.LeaderboardType.ToLowerInvariant())
            {
                case "daily":
                    // A daily request without a puzzle returns a failure before the service is
                    // called.
                    if (!query.PuzzleId.HasValue)
                    {
                        return new GetLeaderboardResult
                        {
                            Success = false,
                            ErrorMessage = "PuzzleId is required for daily leaderboard"
                        };
                    }
                    entries = await _leaderboardService.GetDailyLeaderboardAsync(query.PuzzleId.Value, query.Limit, cancellationToken);
                    break;

                case "weekly":
                    // Named arguments pass only the limit and token, leaving the service's other
                    // parameters at their defaults.
                    entries = await _leaderboardService.GetWeeklyLeaderboardAsync(limit: query.Limit, cancellationToken: cancellationToken);
                    break;

                case "monthly":
                    entries = await _leaderboardService.GetMonthlyLeaderboardAsync(limit: query.Limit, cancellationToken: cancellationToken);
                    break;

                case "alltime":
                    entries = await _leaderboardService.GetAllTimeLeaderboardAsync(query.Limit, cancellationToken);
                    break;

                default:
                    return new GetLeaderboardResult
                    {
                        Success = false,
                        ErrorMessage = $"Unknown leaderboard type: {query.LeaderboardType}"
                    };
            }

            // Mark current user in entries
            if (query.CurrentUserId.HasValue)
            {
                // Sets the flag on the objects the service returned, so each entry is explicitly
                // true or false for this user.
                foreach (var entry in entries)
                {
                    entry.IsCurrentUser = entry.UserId == query.CurrentUserId.Value;
                }
            }

            // Get current user's rank info
            UserRankResult? currentUserRank = null;
            if (query.CurrentUserId.HasValue)
            {
                // Receives the type string exactly as supplied, not the lower-cased form, along
                // with a PuzzleId that may be null for non-daily types.
                currentUserRank = await _leaderboardService.GetUserRankAsync(
                    query.CurrentUserId.Value,
                    query.LeaderboardType,
                    query.PuzzleId,
                    cancellationToken);
            }

            // RefreshTime records when this response was built.
            return new GetLeaderboardResult
            {
                Success = true,
                LeaderboardType = query.LeaderboardType,
                Entries = entries,
                CurrentUserRank = currentUserRank,
                RefreshTime = DateTime.UtcNow
            };
        }
        catch (Exception ex)
        {
            // The failure result keeps LeaderboardType so the caller can tell which board failed.
            _logger.LogError(ex, "Error fetching {LeaderboardType} leaderboard", query.LeaderboardType);
            return new GetLeaderboardResult
            {
                Success = false,
                LeaderboardType = query.LeaderboardType,
                ErrorMessage = "Failed to retrieve leaderboard"
            };
        }
    }
}

#endregion

#region Get Puzzle By Id

/// <summary>
/// IncludeUserData defaults to true, so user fields are filled unless the caller opts out.
/// </summary>
public class GetPuzzleByIdQuery : IQuery<DailyPuzzleDto>
{
    public Guid PuzzleId { get; set; }
    public bool IncludeUserData { get; set; } = true;
}

public class GetPuzzleByIdQueryHandler : IQueryHandler<GetPuzzleByIdQuery, DailyPuzzleDto?>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;

    public GetPuzzleByIdQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService)
    {
        _context = context;
        _currentUserService = currentUserService;
    }

    public async Task<DailyPuzzleDto?> HandleAsync(
        GetPuzzleByIdQuery query,
        CancellationToken cancellationToken = default)
    {
        // IgnoreQueryFilters bypasses every global filter on the set, so soft-delete exclusion is
        // restored by the explicit DeletedAt check, and no other configured filter applies here.
        var puzzle = await _context.OperationsDailies
            .IgnoreQueryFilters()
            .Where(p => p.Id == query.PuzzleId && p.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        // Missing and soft-deleted puzzles both produce null rather than an error.
        if (puzzle == null)
        {
            return null;
        }

        var dto = new DailyPuzzleDto
        {
            Id = puzzle.Id,
            PuzzleDate = puzzle.PuzzleDate,
            PuzzleNumber = puzzle.PuzzleNumber,
            PuzzleType = puzzle.PuzzleType,
            DifficultyLevel = puzzle.DifficultyLevel,
            Title = puzzle.Title,
            Description = puzzle.Description,
            Configuration = puzzle.Configuration,
            OptimalMoves = puzzle.OptimalMoves,
            TargetTimeSeconds = puzzle.TargetTimeSeconds,
            BasePoints = puzzle.BasePoints,
            TotalAttempts = puzzle.TotalAttempts,
            SuccessfulCompletions = puzzle.SuccessfulCompletions,
            AverageCompletionTime = puzzle.AverageCompletionTime,
            SuccessRate = puzzle.GetSuccessRate(),
            IsActive = puzzle.IsActive,
            AvailableFrom = puzzle.AvailableFrom,
            ExpiresAt = puzzle.ExpiresAt
        };

        // Add user-specific data if requested and user is authenticated
        if (query.IncludeUserData)
        {
            var userId = _currentUserService.UserId;
            // An empty user id is treated as anonymous, and the user fields keep their defaults.
            if (userId != Guid.Empty)
            {
                // Loads all of this user's attempts for the puzzle, then derives the attempted,
                // completed and best-score fields in memory.
                var userAttempts = await _context.DailyPuzzleAttempts
                    .Where(a => a.PuzzleId == puzzle.Id && a.UserId == userId && a.DeletedAt == null)
                    .ToListAsync(cancellationToken);

                dto.HasUserAttempted = userAttempts.Any();
                dto.HasUserCompleted = userAttempts.Any(a => a.WasSuccessful);

                // Only attempts flagged IsBestAttempt count; if none is flagged, the best score
                // and rank stay unset even when attempts exist.
                var bestAttempt = userAttempts
                    .Where(a => a.IsBestAttempt)
                    .OrderByDescending(a => a.PointsEarned)
                    .FirstOrDefault();

                if (bestAttempt != null)
                {
                    dto.UserBestScore = bestAttempt.PointsEarned;
                    dto.UserBestRank = bestAttempt.LeaderboardRank;
                }
            }
        }

        return dto;
    }
}

#endregion

#region Get Puzzle Statistics

/// <summary>
/// StartDate, EndDate and UserId are optional, while OrganizationId is always present.
/// </summary>
public class GetPuzzleStatisticsQuery : IQuery<PuzzleStatisticsDto>
{
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public Guid? UserId { get; set; }
    public Guid OrganizationId { get; set; }
}

/// <summary>
/// Aggregate figures plus optional per-player stats and breakdowns by type, difficulty, top
/// performers and recent attempts.
/// </summary>
public class PuzzleStatisticsDto
{
    public int TotalPuzzlesGenerated { get; set; }
    public int TotalAttempts { get; set; }
    public int SuccessfulAttempts { get; set; }
    public decimal CompletionRate { get; set; }
    public int TotalPointsAwarded { get; set; }
    public int TotalAchievementsUnlocked { get; set; }
    public int AverageCompletionTimeSeconds { get; set; }
    public int BestCompletionTimeSeconds { get; set; }
    public decimal AverageMovesPerPuzzle { get; set; }
    public int TotalPerfectSolutions { get; set; }
    public int CurrentActiveStreaks { get; set; }
    public int LongestStreakEver { get; set; }
    public PlayerPuzzleStatsDto? PlayerStats { get; set; }
    public List<PuzzleTypeStatDto> PuzzleTypeStats { get; set; } = new();
    public List<DifficultyStatDto> DifficultyStats { get; set; } = new();
    /// <summary>
    /// Resolves to the LeaderboardEntryDto declared below in this namespace, not the one in
    /// NorraTia.Application.Interfaces.
    /// </summary>
    public List<LeaderboardEntryDto> TopPerformers { get; set; } = new();
    public List<RecentAttemptDto> RecentAttempts { get; set; } = new();
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
}

public class PuzzleTypeStatDto
{
    public string PuzzleType { get; set; } = string.Empty;
    public int Count { get; set; }
    public int AttemptsCount { get; set; }
    public int SuccessCount { get; set; }
    public decimal CompletionRate { get; set; }
    public int AverageCompletionTimeSeconds { get; set; }
}

public class DifficultyStatDto
{
    public int DifficultyLevel { get; set; }
    public string DifficultyName { get; set; } = string.Empty;
    public int Count { get; set; }
    public int AttemptsCount { get; set; }
    public int SuccessCount { get; set; }
    public decimal CompletionRate { get; set; }
    public int AveragePoints { get; set; }
}

/// <summary>
/// Separate from the leaderboard service's entry type of the same name; inside this namespace, the
/// unqualified name refers to this class.
/// </summary>
public class LeaderboardEntryDto
{
    public Guid UserId { get; set; }
    public string PlayerName { get; set; } = string.Empty;
    public int Rank { get; set; }
    public int TotalPoints { get; set; }
    public int PuzzlesCompleted { get; set; }
    public int CurrentStreak { get; set; }
    public int AverageCompletionTimeSeconds { get; set; }
    public int PerfectSolutionsCount { get; set; }
}

/// <summary>
/// CompletedAt is nullable, while CompletionTimeSeconds and MoveCount are plain ints.
/// </summary>
public class RecentAttemptDto
{
    public Guid AttemptId { get; set; }
    public Guid UserId { get; set; }
    public string PlayerName { get; set; } = string.Empty;
    public int PuzzleNumber { get; set; }
    public string PuzzleTitle { get; set; } = string.Empty;
    public string PuzzleType { get; set; } = string.Empty;
    public int DifficultyLevel { get; set; }
    public bool WasSuccessful { get; set; }
    public int CompletionTimeSeconds { get; set; }
    public int MoveCount { get; set; }
    public int PointsEarned { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public bool IsPerfectSolution { get; set; }
}

#endregion
