using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Messaging.Commands;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Messaging.Handlers;

/// <summary>
/// Handles removing a participant from a group conversation
/// </summary>
public class RemoveParticipantCommandHandler : ICommandHandler<RemoveParticipantCommand, ParticipantResult>
{
    private readonly IMessagingService _messagingService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<RemoveParticipantCommandHandler> _logger;

    public RemoveParticipantCommandHandler(
        IMessagingService messagingService,
        ICurrentUserService currentUserService,
        ILogger<RemoveParticipantCommandHandler> logger)
    {
        _messagingService = messagingService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    /// <summary>
    /// The remover is the current user. Failures come back as Success false with the exception
    /// message.
    /// </summary>
    public async Task<ParticipantResult> HandleAsync(RemoveParticipantCommand request, CancellationToken cancellationToken)
    {
        try
        {
            var removedByUserId = _currentUserService.UserId;
            await _messagingService.RemoveParticipantAsync(request.ConversationId, request.UserId, removedByUserId);

            _logger.LogInformation(
                "User {UserId} removed from conversation {ConversationId} by {RemovedByUserId}",
                request.UserId, request.ConversationId, removedByUserId);

            return new ParticipantResult { ConversationId = request.ConversationId, UserId = request.UserId, Success = true };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error removing participant {UserId} from conversation {ConversationId}",
                request.UserId, request.ConversationId);

            return new ParticipantResult { ConversationId = request.ConversationId, UserId = request.UserId, Success = false, Error = ex.Message };
        }
    }
}
