/*
 * Loads a user's telegraph operator progress, creating and saving an empty record on the first
 * request, and returns it as a DTO. The handler reads the record through IApplicationDbContext. It
 * expands the JSON list of achievement ids in AchievementsJson into AchievementDto entries, using
 * two static switch lookups for name and description. It then copies the counters, rank and streak
 * fields across. Any exception, including one raised while saving a new record, is returned as a
 * result with Success false and the exception message rather than thrown.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Social;
using NorraTia.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace NorraTia.Application.Queries.Social;

/// <summary>
/// Query to get user's telegraph operator progress and achievements
/// </summary>
public class GetTelegraphOperatorProgressQuery
{
    /// <summary>
    /// The user whose progress is read; if this id has no record yet, one is created for it.
    /// </summary>
    public Guid UserId { get; set; }
}

/// <summary>
/// Result of getting telegraph operator progress
/// </summary>
public class GetTelegraphOperatorProgressResult
{
    /// <summary>
    /// Progress is set only when Success is true, and ErrorMessage only when it is false.
    /// </summary>
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public TelegraphOperatorProgressDto? Progress { get; set; }
}

/// <summary>
/// Handler for GetTelegraphOperatorProgressQuery
/// </summary>
public class GetTelegraphOperatorProgressQueryHandler
{
    private readonly IApplicationDbContext _context;

    public GetTelegraphOperatorProgressQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<GetTelegraphOperatorProgressResult> HandleAsync(
        GetTelegraphOperatorProgressQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Get or create progress record
            var progress = await _context.TelegraphOperatorProgress
                .FirstOrDefaultAsync(p => p.UserId == query.UserId, cancellationToken);

            // A first read writes to the database, so every later call for the same user finds
            // this row instead of creating another.
            if (progress == null)
            {
                // Create new progress record for user
                progress = TelegraphOperatorProgress.Create(query.UserId);
                await _context.TelegraphOperatorProgress.AddAsync(progress, cancellationToken);
                // Saving here means an insert failure reaches the outer catch and is reported as
                // Success false, not as an empty progress.
                await _context.SaveChangesAsync(cancellationToken);
            }

            // Parse achievements
            var achievements = new List<AchievementDto>();
            // A null or empty AchievementsJson skips parsing and leaves the achievement list
            // empty.
            if (!string.IsNullOrEmpty(progress.AchievementsJson))
            {
                try
                {
                    // The column must hold a JSON array of id strings; for example
                    // ["wire_chief","main_line"] gives two entries, while the JSON literal null
                    // deserializes to null and is skipped below.
                    var achievementIds = System.Text.Json.JsonSerializer.Deserialize<List<string>>(progress.AchievementsJson);
                    if (achievementIds != null)
                    {
                        // Each id becomes one DTO, so a repeated id gives a repeated entry; the
                        // icon path is built from the raw id, e.g. "main_line" gives
                        // /images/achievements/main_line.png.
                        achievements = achievementIds.Select(id => new AchievementDto
                        {
                            Id = id,
                            Name = GetAchievementName(id),
                            Description = GetAchievementDescription(id),
                            IconUrl = $"/images/achievements/{id}.png",
                            AchievedAt = DateTime.UtcNow
                        }).ToList();
                    }
                }
                catch
                {
                    // Invalid JSON, return empty list
                }
            }

            // OperatorRank is sent as its enum name string via ToString; the remaining fields are
            // copied unchanged.
            var progressDto = new TelegraphOperatorProgressDto
            {
                Id = progress.Id,
                UserId = progress.UserId,
                TotalWiresSent = progress.TotalWiresSent,
                TotalSignalsGiven = progress.TotalSignalsGiven,
                TotalSignalsReceived = progress.TotalSignalsReceived,
                TotalPlatformTalkPosts = progress.TotalPlatformTalkPosts,
                TotalRoutes = progress.TotalRoutes,
                TotalConnections = progress.TotalConnections,
                OperatorRank = progress.OperatorRank.ToString(),
                RankAchievedAt = progress.RankAchievedAt,
                NextRankAt = progress.NextRankAt,
                Achievements = achievements,
                CurrentStreak = progress.CurrentStreak,
                LongestStreak = progress.LongestStreak,
                LastActiveDate = progress.LastActiveDate,
                PublicId = progress.PublicId
            };

            return new GetTelegraphOperatorProgressResult
            {
                Success = true,
                Progress = progressDto
            };
        }
        catch (Exception ex)
        {
            // The message combines a fixed prefix with the exception's own message; no exception
            // escapes this handler.
            return new GetTelegraphOperatorProgressResult
            {
                Success = false,
                ErrorMessage = $"Failed to get telegraph operator progress: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Unknown ids fall back to the id itself, so an unlisted id such as "early_bird" is displayed
    /// as "early_bird".
    /// </summary>
    private static string GetAchievementName(string id)
    {
        return id switch
        {
            "73_club" => "73 Club",
            "lightning_slinger" => "Lightning Slinger",
            "on_station" => "On Station",
            "flash_master" => "Flash Master",
            "wire_chief" => "Wire Chief",
            "night_dispatcher" => "Night Dispatcher",
            "main_line" => "Main Line",
            _ => id
        };
    }

    /// <summary>
    /// Unknown ids get the generic text "Achievement unlocked" rather than an empty string.
    /// </summary>
    private static string GetAchievementDescription(string id)
    {
        return id switch
        {
            "73_club" => "Sent 73 signals (telegraph code for 'best regards')",
            "lightning_slinger" => "Sent 100 wires in one month",
            "on_station" => "Maintained a 30-day active streak",
            "flash_master" => "5 wires promoted to Flash (viral) status",
            "wire_chief" => "Sent 1,000 total wires",
            "night_dispatcher" => "Active between 11pm-5am",
            "main_line" => "100 coupled followers",
            _ => "Achievement unlocked"
        };
    }
}
