/*
 * Marks one of the signed-in user's achievements as acknowledged. The handler resolves the current
 * user and loads the UserAchievement only when both its id and its owner match. It then calls
 * Acknowledge on it and saves. An unauthenticated caller, a missing or foreign record and any
 * exception each produce Success false with a short fixed message.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Achievements;

public class AcknowledgeAchievementCommand : ICommand<AcknowledgeAchievementResult>
{
    /// <summary>
    /// Matched against the UserAchievements record id, together with the current user's id.
    /// </summary>
    public Guid UserAchievementId { get; set; }
}

public class AcknowledgeAchievementResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class AcknowledgeAchievementCommandHandler : ICommandHandler<AcknowledgeAchievementCommand, AcknowledgeAchievementResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<AcknowledgeAchievementCommandHandler> _logger;

    public AcknowledgeAchievementCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<AcknowledgeAchievementCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<AcknowledgeAchievementResult> HandleAsync(
        AcknowledgeAchievementCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var userId = await _currentUserService.GetUserIdAsync();
            if (!userId.HasValue)
            {
                return new AcknowledgeAchievementResult
                {
                    Success = false,
                    ErrorMessage = "User not authenticated"
                };
            }

            // Filtering on UserId as well means an id that belongs to another user is reported as
            // not found, the same as an id that does not exist.
            var userAchievement = await _context.UserAchievements
                .Where(ua => ua.Id == command.UserAchievementId && ua.UserId == userId.Value)
                .FirstOrDefaultAsync(cancellationToken);

            if (userAchievement == null)
            {
                return new AcknowledgeAchievementResult
                {
                    Success = false,
                    ErrorMessage = "Achievement not found"
                };
            }

            // Acknowledge changes the tracked entity, and SaveChangesAsync writes that change.
            userAchievement.Acknowledge();
            await _context.SaveChangesAsync(cancellationToken);

            return new AcknowledgeAchievementResult { Success = true };
        }
        catch (Exception ex)
        {
            // The exception itself is only logged; the caller gets the fixed message below.
            _logger.LogError(ex, "Error acknowledging achievement {UserAchievementId}", command.UserAchievementId);
            return new AcknowledgeAchievementResult
            {
                Success = false,
                ErrorMessage = "Failed to acknowledge achievement"
            };
        }
    }
}
