/*
 * Sends a weekly activity digest email to each confirmed user who had activity in the last seven
 * days. HandleAsync loads the confirmed users, then for each one runs separate queries over
 * rolling stock, photos, points, streaks, achievements and wires. Users with no weekly activity
 * are skipped, and the rest get a WeeklyDigestData passed to the email service. Counters in
 * SendWeeklyDigestResult record how many users were loaded, how many emails went out and how many
 * users failed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Notifications;

/// <summary>
/// Command to trigger weekly digest emails for all eligible users.
/// </summary>
public record SendWeeklyDigestCommand : ICommand<SendWeeklyDigestResult>;

/// <summary>
/// Result of the weekly digest command.
/// </summary>
public class SendWeeklyDigestResult
{
    public bool Success { get; set; }
    public int UsersProcessed { get; set; }
    public int EmailsSent { get; set; }
    public int Errors { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for sending weekly digest emails.
/// </summary>
public class SendWeeklyDigestCommandHandler : ICommandHandler<SendWeeklyDigestCommand, SendWeeklyDigestResult>
{
    private readonly IApplicationDbContext _context;
    private readonly IEmailService _emailService;
    private readonly ILogger<SendWeeklyDigestCommandHandler> _logger;

    public SendWeeklyDigestCommandHandler(
        IApplicationDbContext context,
        IEmailService emailService,
        ILogger<SendWeeklyDigestCommandHandler> logger)
    {
        _context = context;
        _emailService = emailService;
        _logger = logger;
    }

    public async Task<SendWeeklyDigestResult> HandleAsync(
        SendWeeklyDigestCommand command,
        CancellationToken cancellationToken = default)
    {
        // The result is filled step by step, so a failure caught by the outer handler still
        // returns whatever counters were set before it.
        var result = new SendWeeklyDigestResult();

        try
        {
            // Get all confirmed users
            var weekAgo = DateTime.UtcNow.AddDays(-7);

            // The cut-off above is computed once, so every user is measured against the same
            // seven-day window however long the loop takes; only Id, Email and DisplayName are
            // loaded per user.
            var users = await _context.Users
                .Where(u => u.EmailConfirmed)
                .Select(u => new { u.Id, u.Email, u.DisplayName })
                .ToListAsync(cancellationToken);

            _logger.LogInformation("Processing weekly digest for {Count} users", users.Count);
            // UsersProcessed counts every confirmed user, skipped ones included, so skipped =
            // UsersProcessed - EmailsSent - Errors; for example 10 users with 6 sent and 1 error
            // means 3 were skipped.
            result.UsersProcessed = users.Count;

            foreach (var user in users)
            {
                try
                {
                    // Gather weekly stats
                    var userId = user.Id;
                    // RollingStocks and Photos hold their creator as a string in CreatedBy, so
                    // those filters compare against the Guid's string form while the other tables
                    // compare UserId directly.
                    var userIdStr = userId.ToString();

                    var itemsAdded = await _context.RollingStocks
                        .Where(r => r.CreatedBy == userIdStr
                            && r.DeletedAt == null
                            && r.CreatedAt >= weekAgo)
                        .CountAsync(cancellationToken);

                    var totalItems = await _context.RollingStocks
                        .Where(r => r.CreatedBy == userIdStr && r.DeletedAt == null)
                        .CountAsync(cancellationToken);

                    var photosAdded = await _context.Photos
                        .Where(p => p.CreatedBy == userIdStr
                            && p.DeletedAt == null
                            && p.CreatedAt >= weekAgo)
                        .CountAsync(cancellationToken);

                    var userPoints = await _context.UserPoints
                        .FirstOrDefaultAsync(p => p.UserId == userId, cancellationToken);

                    // A user without a UserPoints row gets 0 for both figures; the weekly figure
                    // is the stored WeeklyPoints, not something computed from the seven-day
                    // window.
                    var totalPoints = userPoints?.TotalPoints ?? 0;
                    var pointsEarned = userPoints?.WeeklyPoints ?? 0;

                    // Projecting to the int streak makes FirstOrDefaultAsync yield 0 when the user
                    // has no streak row.
                    var currentStreak = await _context.PuzzleStreaks
                        .Where(s => s.UserId == userId)
                        .Select(s => s.CurrentStreak)
                        .FirstOrDefaultAsync(cancellationToken);

                    var achievementsUnlocked = await _context.UserAchievements
                        .Where(ua => ua.UserId == userId && ua.IsCompleted && ua.UnlockedAt >= weekAgo)
                        .CountAsync(cancellationToken);

                    var wiresPosted = await _context.Wires
                        .Where(w => w.UserId == userId
                            && w.DeletedAt == null
                            && w.CreatedAt >= weekAgo)
                        .CountAsync(cancellationToken);

                    // Only send if there's something to report
                    if (itemsAdded == 0 && photosAdded == 0 && pointsEarned == 0 && achievementsUnlocked == 0 && wiresPosted == 0)
                    {
                        // Only the five weekly figures decide; totals and streak don't count, so a
                        // user with large totals but nothing new this week gets no email.
                        continue; // Skip users with no activity
                    }

                    // UserName falls back to "Collector" when DisplayName is null.
                    var digestData = new WeeklyDigestData
                    {
                        UserName = user.DisplayName ?? "Collector",
                        ItemsAddedThisWeek = itemsAdded,
                        TotalItems = totalItems,
                        PhotosAddedThisWeek = photosAdded,
                        PointsEarnedThisWeek = pointsEarned,
                        TotalPoints = totalPoints,
                        CurrentStreak = currentStreak,
                        AchievementsUnlockedThisWeek = achievementsUnlocked,
                        WiresPostedThisWeek = wiresPosted
                    };

                    await _emailService.SendWeeklyDigestEmailAsync(user.Email!, digestData, cancellationToken);
                    // EmailsSent is incremented only after the send call returns without throwing.
                    result.EmailsSent++;
                }
                catch (Exception ex)
                {
                    // A failure for one user, in its queries or its send, is counted and logged,
                    // and the loop goes on with the next user.
                    result.Errors++;
                    _logger.LogError(ex, "Failed to send weekly digest to user {UserId}", user.Id);
                }
            }

            // Success is true once the loop finishes, even if every send failed, so per-user
            // failures show only in Errors.
            result.Success = true;
            _logger.LogInformation(
                "Weekly digest completed: Users={Users}, EmailsSent={EmailsSent}, Errors={Errors}",
                result.UsersProcessed, result.EmailsSent, result.Errors);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to process weekly digest");
            // Reached when an exception escapes the per-user handling, for example while loading
            // the user list; counters set so far are kept.
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        return result;
    }
}
