/*
 * Runs achievement progress checks for a given user through IAchievementProgressService and
 * summarizes the outcome. The handler checks every achievement when no codes are given, or only
 * the listed codes otherwise. It then picks out the entries flagged as just unlocked and totals
 * their points. Any exception becomes a failed result whose message includes the exception text.
 */
using System;
using System.Collections.Generic;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Models.Achievements;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Achievements;

public class CheckAchievementProgressCommand : ICommand<CheckAchievementProgressResult>
{
    /// <summary>
    /// Used as given; the handler does not consult the current user.
    /// </summary>
    public Guid UserId { get; set; }
    /// <summary>
    /// Null or an empty list both mean check every achievement.
    /// </summary>
    public List<string>? AchievementCodes { get; set; }
}

public class CheckAchievementProgressResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public List<AchievementProgressResult> Progress { get; set; } = new();
    public List<AchievementProgressResult> NewlyUnlocked { get; set; } = new();
    /// <summary>
    /// Summed over NewlyUnlocked only, not over all of Progress.
    /// </summary>
    public int TotalPointsEarned { get; set; }
}

public class CheckAchievementProgressCommandHandler : ICommandHandler<CheckAchievementProgressCommand, CheckAchievementProgressResult>
{
    private readonly IAchievementProgressService _achievementProgressService;

    public CheckAchievementProgressCommandHandler(
        IAchievementProgressService achievementProgressService)
    {
        _achievementProgressService = achievementProgressService;
    }

    public async Task<CheckAchievementProgressResult> HandleAsync(
        CheckAchievementProgressCommand command,
        CancellationToken cancellationToken)
    {
        try
        {
            List<AchievementProgressResult> progress;

            if (command.AchievementCodes == null || command.AchievementCodes.Count == 0)
            {
                progress = await _achievementProgressService.CheckAllAchievementsAsync(
                    command.UserId,
                    cancellationToken);
            }
            else
            {
                progress = await _achievementProgressService.CheckAchievementsAsync(
                    command.UserId,
                    command.AchievementCodes,
                    cancellationToken);
            }

            var newlyUnlocked = progress.Where(p => p.WasJustUnlocked).ToList();
            // Example: three progress entries, two of them just unlocked and worth 10 and 25
            // points, give TotalPointsEarned 35; the third adds nothing whatever its points.
            var totalPoints = newlyUnlocked.Sum(p => p.PointsEarned);

            return new CheckAchievementProgressResult
            {
                Success = true,
                Progress = progress,
                NewlyUnlocked = newlyUnlocked,
                TotalPointsEarned = totalPoints
            };
        }
        catch (Exception ex)
        {
            // Unlike the other handlers here, this one does not log the exception and instead
            // passes its message to the caller.
            return new CheckAchievementProgressResult
            {
                Success = false,
                ErrorMessage = $"Failed to check achievement progress: {ex.Message}"
            };
        }
    }
}
