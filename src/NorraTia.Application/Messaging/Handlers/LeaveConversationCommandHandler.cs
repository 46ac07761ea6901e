/*
 * Handles a user leaving a conversation: the current user's id and the command's conversation id
 * go to the messaging service, the departure is logged, and a result object reports the outcome.
 * Any exception is logged with the conversation id and converted into a failed result holding the
 * exception message, so the handler never throws to its caller.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Messaging.Commands;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Messaging.Handlers;

public class LeaveConversationCommandHandler : ICommandHandler<LeaveConversationCommand, ConversationActionResult>
{
    private readonly IMessagingService _messagingService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<LeaveConversationCommandHandler> _logger;

    public LeaveConversationCommandHandler(
        IMessagingService messagingService,
        ICurrentUserService currentUserService,
        ILogger<LeaveConversationCommandHandler> logger)
    {
        _messagingService = messagingService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<ConversationActionResult> HandleAsync(LeaveConversationCommand request, CancellationToken cancellationToken)
    {
        try
        {
            var userId = _currentUserService.UserId;
            await _messagingService.LeaveConversationAsync(request.ConversationId, userId);
            // This log line runs only after the service call returns, so a failed leave writes
            // only the error log below.
            _logger.LogInformation("User {UserId} left conversation {ConversationId}", userId, request.ConversationId);
            return new ConversationActionResult { ConversationId = request.ConversationId, Success = true };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error leaving conversation {ConversationId}", request.ConversationId);
            return new ConversationActionResult { ConversationId = request.ConversationId, Success = false, Error = ex.Message };
        }
    }
}
