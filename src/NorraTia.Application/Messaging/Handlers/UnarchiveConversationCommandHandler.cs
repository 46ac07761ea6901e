/*
 * Reverses archiving for the current user: the conversation id and the user's id go to the
 * messaging service's unarchive call. No logger is injected, so nothing is logged on either path;
 * any exception becomes a failed ConversationActionResult carrying the exception message, and both
 * paths echo the requested conversation id so callers can match the result to their request.
 */
using NorraTia.Application.Interfaces;
using NorraTia.Application.Messaging.Commands;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Messaging.Handlers;

public class UnarchiveConversationCommandHandler : ICommandHandler<UnarchiveConversationCommand, ConversationActionResult>
{
    private readonly IMessagingService _messagingService;
    private readonly ICurrentUserService _currentUserService;

    public UnarchiveConversationCommandHandler(
        IMessagingService messagingService,
        ICurrentUserService currentUserService)
    {
        _messagingService = messagingService;
        _currentUserService = currentUserService;
    }

    public async Task<ConversationActionResult> HandleAsync(UnarchiveConversationCommand request, CancellationToken cancellationToken)
    {
        try
        {
            var userId = _currentUserService.UserId;
            await _messagingService.UnarchiveConversationAsync(request.ConversationId, userId);
            return new ConversationActionResult { ConversationId = request.ConversationId, Success = true };
        }
        catch (Exception ex)
        {
            return new ConversationActionResult { ConversationId = request.ConversationId, Success = false, Error = ex.Message };
        }
    }
}
