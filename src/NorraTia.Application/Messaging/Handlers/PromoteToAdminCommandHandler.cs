/*
 * Promotes a conversation participant to admin on behalf of the signed-in user, passing the change
 * to the messaging service and turning the outcome into a ParticipantResult. Any exception from
 * the service is logged and returned as Success = false with the exception message, so callers get
 * a result object rather than a thrown error.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Messaging.Commands;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Messaging.Handlers;

/// <summary>
/// Handles promoting a participant to admin
/// </summary>
public class PromoteToAdminCommandHandler : ICommandHandler<PromoteToAdminCommand, ParticipantResult>
{
    private readonly IMessagingService _messagingService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<PromoteToAdminCommandHandler> _logger;

    public PromoteToAdminCommandHandler(
        IMessagingService messagingService,
        ICurrentUserService currentUserService,
        ILogger<PromoteToAdminCommandHandler> logger)
    {
        _messagingService = messagingService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<ParticipantResult> HandleAsync(
        PromoteToAdminCommand request,
        CancellationToken cancellationToken)
    {
        try
        {
            // The acting user comes from the current request context rather than the command, so
            // the command only names the target conversation and the user to promote.
            var promotedByUserId = _currentUserService.UserId;

            await _messagingService.PromoteToAdminAsync(
                request.ConversationId,
                request.UserId,
                promotedByUserId);

            _logger.LogInformation(
                "User {UserId} promoted to admin in conversation {ConversationId} by {PromotedByUserId}",
                request.UserId, request.ConversationId, promotedByUserId);

            return new ParticipantResult
            {
                ConversationId = request.ConversationId,
                UserId = request.UserId,
                Success = true
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error promoting participant {UserId} to admin in conversation {ConversationId}",
                request.UserId, request.ConversationId);

            // Both the success and failure results echo the requested conversation and user ids,
            // so the caller can match a failed result to its request.
            return new ParticipantResult
            {
                ConversationId = request.ConversationId,
                UserId = request.UserId,
                Success = false,
                Error = ex.Message
            };
        }
    }
}
