/*
 * Records a user's presence heartbeat. The handler asks the presence service to stamp the user's
 * last activity, reads the last-seen time back and wraps it in a successful result. Any exception
 * from either call is logged and turned into a failure result with a fixed message.
 */
using NorraTia.SharedKernel;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Presence;

/// <summary>
/// Command to update user presence heartbeat
/// </summary>
public class UpdatePresenceCommand : ICommand<Result<UpdatePresenceResult>>
{
    public Guid UserId { get; set; }
    public string? CurrentActivity { get; set; }
}

/// <summary>
/// Result of presence update
/// </summary>
public class UpdatePresenceResult
{
    public bool Success { get; set; }
    public DateTime LastActivityAt { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for updating user presence
/// </summary>
public class UpdatePresenceCommandHandler : ICommandHandler<UpdatePresenceCommand, Result<UpdatePresenceResult>>
{
    private readonly IPresenceService _presenceService;
    private readonly ILogger<UpdatePresenceCommandHandler> _logger;

    public UpdatePresenceCommandHandler(
        IPresenceService presenceService,
        ILogger<UpdatePresenceCommandHandler> logger)
    {
        _presenceService = presenceService;
        _logger = logger;
    }

    public async Task<Result<UpdatePresenceResult>> HandleAsync(UpdatePresenceCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // The read follows the write, so the returned time is taken after the update; neither
            // service call receives the cancellation token.
            await _presenceService.UpdateLastActivityAsync(command.UserId);
            
            var lastSeen = await _presenceService.GetLastSeenAsync(command.UserId);
            
            var result = new UpdatePresenceResult
            {
                Success = true,
                LastActivityAt = lastSeen ?? DateTime.UtcNow
            };

            _logger.LogDebug(
                "Updated presence for user {UserId}",
                command.UserId);

            return Result<UpdatePresenceResult>.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Error updating presence for user {UserId}",
                command.UserId);

            // Exception details go only to the log, and the caller gets a generic message.
            return Result<UpdatePresenceResult>.Failure("Failed to update presence");
        }
    }
}
