/*
 * Lets the current user stake a number of days on their streak in exchange for bonus XP.
 * HandleAsync refuses when the user already has an active, non-deleted wager or a current streak
 * below 1. Otherwise it has StreakWager.Place build the wager from the requested days and the
 * current streak, then saves it and logs the outcome. ArgumentException and
 * InvalidOperationException reach the caller as their own message, while any other exception is
 * logged and reported with a generic one.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.OperationsDaily;

/// <summary>
/// Place a streak wager for bonus XP
/// </summary>
public class PlaceStreakWagerCommand : ICommand<PlaceStreakWagerResult>
{
    public int WagerDays { get; set; }
}

public class PlaceStreakWagerResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid? WagerId { get; set; }
    public int BonusXp { get; set; }
    public DateTime? EndDate { get; set; }
}

public class PlaceStreakWagerCommandHandler : ICommandHandler<PlaceStreakWagerCommand, PlaceStreakWagerResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    private readonly IStreakTrackingService _streakService;
    private readonly ILogger<PlaceStreakWagerCommandHandler> _logger;

    public PlaceStreakWagerCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUser,
        IStreakTrackingService streakService,
        ILogger<PlaceStreakWagerCommandHandler> logger)
    {
        _context = context;
        _currentUser = currentUser;
        _streakService = streakService;
        _logger = logger;
    }

    public async Task<PlaceStreakWagerResult> HandleAsync(PlaceStreakWagerCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // The user comes from ICurrentUserService, not from the command, so a wager is always
            // placed for the signed-in user.
            var userId = _currentUser.UserId;

            // Check for existing active wager
            var existingWager = await _context.StreakWagers
                .FirstOrDefaultAsync(w => w.UserId == userId && w.Status == StreakWagerStatus.Active && w.DeletedAt == null, cancellationToken);

            // Only one active wager per user is allowed; a resolved wager or one with DeletedAt
            // set does not block a new one.
            if (existingWager != null)
            {
                return new PlaceStreakWagerResult
                {
                    Success = false,
                    ErrorMessage = "You already have an active wager. Complete or wait for it to resolve first."
                };
            }

            // Check minimum streak requirement
            var streak = await _streakService.GetOrCreateStreakAsync(userId, cancellationToken);
            // A streak of at least one day is required; WagerDays itself is not checked here, so
            // any limits on it rest with StreakWager.Place.
            if (streak.CurrentStreak < 1)
            {
                return new PlaceStreakWagerResult
                {
                    Success = false,
                    ErrorMessage = "You need an active streak to place a wager. Complete today's puzzle first!"
                };
            }

            // Create wager
            var wager = StreakWager.Place(userId, command.WagerDays, streak.CurrentStreak);
            // BonusXp and EndDate in the result are read from the wager Place built, not computed
            // in this handler.
            _context.StreakWagers.Add(wager);

            await _context.SaveChangesAsync(cancellationToken);

            // Logging happens only after the save succeeds, so a failed save leaves no success
            // entry.
            _logger.LogInformation(
                "User {UserId} placed {Days}-day streak wager (streak: {Streak}, bonus: {Xp}XP)",
                userId, command.WagerDays, streak.CurrentStreak, wager.BonusXp);

            return new PlaceStreakWagerResult
            {
                Success = true,
                WagerId = wager.Id,
                BonusXp = wager.BonusXp,
                EndDate = wager.EndDate
            };
        }
        catch (ArgumentException ex)
        {
            // Messages from these two exception types are returned verbatim, so their wording is
            // what the user sees.
            return new PlaceStreakWagerResult { Success = false, ErrorMessage = ex.Message };
        }
        catch (InvalidOperationException ex)
        {
            return new PlaceStreakWagerResult { Success = false, ErrorMessage = ex.Message };
        }
        catch (Exception ex)
        {
            // Any other exception is logged in full but replaced with a generic message in the
            // result.
            _logger.LogError(ex, "Error placing streak wager");
            return new PlaceStreakWagerResult { Success = false, ErrorMessage = "Failed to place wager" };
        }
    }
}
