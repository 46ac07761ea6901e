/*
 * Lists the current user's challenges, sent or received, one page at a time, newest first, and
 * adds win, loss, draw and XP totals. The page query is filtered by status, counted, paged and
 * then joined in memory with user display names from a second query. Each entity is mapped from
 * the viewer's side, so "Your" and "Opponent" fields swap depending on whether the user issued the
 * challenge. The stats come from two further queries that ignore the filter and the page.
 * Soft-deleted challenges (DeletedAt set) are excluded from every query, and statuses are matched
 * as exact strings.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Training;

/// <summary>
/// Get user's challenges (sent and received)
/// </summary>
public class GetUserChallengesQuery : IQuery<UserChallengesDto>
{
    /// <summary>
    /// Only "Active" and "Completed" are matched, exactly and case-sensitively. Any other value,
    /// "All" included, applies no status filter.
    /// </summary>
    public string Filter { get; set; } = "Active"; // Active, Completed, All
    public int Page { get; set; } = 1;
    /// <summary>
    /// Page is 1-based. Page 3 with PageSize 20 skips 40 rows and takes the next 20.
    /// </summary>
    public int PageSize { get; set; } = 20;
}

/// <summary>
/// User challenges response
/// </summary>
public class UserChallengesDto
{
    public List<ChallengeDto> Challenges { get; set; } = new();
    /// <summary>
    /// Counts every challenge that passes the filter before paging, so it can exceed the number of
    /// items in Challenges.
    /// </summary>
    public int TotalCount { get; set; }
    public ChallengeStatsDto Stats { get; set; } = new();
}

/// <summary>
/// Single challenge DTO
/// </summary>
public class ChallengeDto
{
    public Guid Id { get; set; }
    public string? CertificationName { get; set; }
    public string? CertificationCode { get; set; }
    public string Status { get; set; } = string.Empty;
    public string ChallengerName { get; set; } = string.Empty;
    public string OpponentName { get; set; } = string.Empty;
    public bool IsChallenger { get; set; }
    public int QuestionCount { get; set; }
    public int TimeLimitSeconds { get; set; }
    /// <summary>
    /// The Your/Opponent pairs below are relative to the user who asked, not to the challenger and
    /// opponent roles.
    /// </summary>
    public int? YourScore { get; set; }
    public int? OpponentScore { get; set; }
    public int? YourCorrectCount { get; set; }
    public int? OpponentCorrectCount { get; set; }
    /// <summary>
    /// Null unless the challenge is Completed and not a draw, so pending and drawn challenges
    /// report neither a win nor a loss.
    /// </summary>
    public bool? YouWon { get; set; }
    public bool IsDraw { get; set; }
    public int? XpEarned { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
}

/// <summary>
/// Challenge statistics
/// </summary>
public class ChallengeStatsDto
{
    public int TotalChallenges { get; set; }
    public int Wins { get; set; }
    public int Losses { get; set; }
    public int Draws { get; set; }
    public int Pending { get; set; }
    /// <summary>
    /// A percentage rounded to one decimal place, not a fraction between 0 and 1.
    /// </summary>
    public decimal WinRate { get; set; }
    public int TotalXpFromChallenges { get; set; }
}

/// <summary>
/// Handler for GetUserChallengesQuery
/// </summary>
public class GetUserChallengesQueryHandler : IQueryHandler<GetUserChallengesQuery, UserChallengesDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;

    public GetUserChallengesQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService)
    {
        _context = context;
        _currentUserService = currentUserService;
    }

    public async Task<UserChallengesDto> HandleAsync(GetUserChallengesQuery query, CancellationToken ct = default)
    {
        // Only the signed-in user is served. Without one, an empty DTO with zero stats is
        // returned.
        var userId = _currentUserService.UserId;
        if (userId == Guid.Empty)
            return new UserChallengesDto();

        // CertificationDefinition is loaded together with the challenges, so its name and code can
        // be mapped without further queries.
        var baseQuery = _context.TrainingChallenges
            .Include(c => c.CertificationDefinition)
            .Where(c => c.DeletedAt == null)
            .Where(c => c.ChallengerId == userId || c.OpponentId == userId);

        // Apply filter
        if (query.Filter == "Active")
        {
            // These four statuses make up "Active". The pending count below repeats the same list,
            // so both must change together.
            baseQuery = baseQuery.Where(c => c.Status == "Pending" || c.Status == "Accepted" || 
                                              c.Status == "ChallengerDone" || c.Status == "OpponentDone");
        }
        else if (query.Filter == "Completed")
        {
            baseQuery = baseQuery.Where(c => c.Status == "Completed");
        }

        // Counted on the filtered query before Skip and Take, which gives the total across all
        // pages.
        var totalCount = await baseQuery.CountAsync(ct);

        // Ordering is applied before Skip and Take so that pages are stable, newest first.
        var challenges = await baseQuery
            .OrderByDescending(c => c.CreatedAt)
            .Skip((query.Page - 1) * query.PageSize)
            .Take(query.PageSize)
            .ToListAsync(ct);

        // Get user names
        var userIds = challenges.SelectMany(c => new[] { c.ChallengerId, c.OpponentId ?? Guid.Empty })
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToList();

        // Names fall back from DisplayName to UserName to "Unknown". IDs with no user row are
        // simply missing from the dictionary.
        var userNames = await _context.Users
            .Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.DisplayName ?? u.UserName ?? "Unknown", ct);

        // Map to DTOs
        var challengeDtos = challenges.Select(c =>
        {
            // Decides the viewpoint. When false, the user is taken to be the opponent, because the
            // base query admits only rows where the user is one side.
            var isChallenger = c.ChallengerId == userId;
            return new ChallengeDto
            {
                Id = c.Id,
                CertificationName = c.CertificationDefinition?.Name,
                CertificationCode = c.CertificationDefinition?.Code,
                Status = c.Status,
                ChallengerName = userNames.GetValueOrDefault(c.ChallengerId, "Unknown"),
                OpponentName = c.OpponentId.HasValue 
                    ? userNames.GetValueOrDefault(c.OpponentId.Value, "Unknown")
                    : "Open Challenge",
                IsChallenger = isChallenger,
                QuestionCount = c.QuestionCount,
                TimeLimitSeconds = c.TimeLimitSeconds,
                YourScore = isChallenger ? c.ChallengerScore : c.OpponentScore,
                OpponentScore = isChallenger ? c.OpponentScore : c.ChallengerScore,
                YourCorrectCount = isChallenger ? c.ChallengerCorrectCount : c.OpponentCorrectCount,
                OpponentCorrectCount = isChallenger ? c.OpponentCorrectCount : c.ChallengerCorrectCount,
                YouWon = c.Status == "Completed" && !c.IsDraw
                    ? c.WinnerId == userId
                    : null,
                IsDraw = c.IsDraw,
                XpEarned = isChallenger ? c.XpRewardChallenger : c.XpRewardOpponent,
                CreatedAt = c.CreatedAt,
                CompletedAt = c.CompletedAt,
                ExpiresAt = c.ExpiresAt
            };
        }).ToList();

        // Calculate stats
        var allUserChallenges = await _context.TrainingChallenges
            .Where(c => c.DeletedAt == null)
            .Where(c => c.ChallengerId == userId || c.OpponentId == userId)
            .Where(c => c.Status == "Completed")
            .ToListAsync(ct);

        var wins = allUserChallenges.Count(c => c.WinnerId == userId);
        // A loss needs a recorded winner other than the user and no draw. A completed challenge
        // with no winner that is not a draw counts as no win, loss or draw, so totalCompleted can
        // be smaller than the number of rows loaded.
        var losses = allUserChallenges.Count(c => c.WinnerId != null && c.WinnerId != userId && !c.IsDraw);
        var draws = allUserChallenges.Count(c => c.IsDraw);
        var totalCompleted = wins + losses + draws;

        // Counted on the database and not from the loaded list, because the loaded list holds only
        // completed challenges.
        var pending = await _context.TrainingChallenges
            .Where(c => c.DeletedAt == null)
            .Where(c => c.Status == "Pending" || c.Status == "Accepted" || 
                        c.Status == "ChallengerDone" || c.Status == "OpponentDone")
            .Where(c => c.ChallengerId == userId || c.OpponentId == userId)
            .CountAsync(ct);

        // XP is summed over completed challenges only, and an unset reward adds 0.
        var totalXp = allUserChallenges.Sum(c => 
            c.ChallengerId == userId 
                ? (c.XpRewardChallenger ?? 0) 
                : (c.XpRewardOpponent ?? 0));

        return new UserChallengesDto
        {
            Challenges = challengeDtos,
            TotalCount = totalCount,
            Stats = new ChallengeStatsDto
            {
                TotalChallenges = totalCompleted,
                Wins = wins,
                Losses = losses,
                Draws = draws,
                Pending = pending,
                WinRate = totalCompleted > 0 ? Math.Round((decimal)wins / totalCompleted * 100, 1) : 0,
                TotalXpFromChallenges = totalXp
            }
        };
    }
}
