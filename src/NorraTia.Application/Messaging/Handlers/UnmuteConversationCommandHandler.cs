/*
 * Reverses muting for the current user by handing the conversation id and user id to the messaging
 * service's unmute call. It mirrors the mute handler: no logging on any path, every exception
 * turned into a failed result holding the exception message, and the requested conversation id
 * returned whether or not the call succeeded.
 */
using NorraTia.Application.Interfaces;
using NorraTia.Application.Messaging.Commands;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Messaging.Handlers;

public class UnmuteConversationCommandHandler : ICommandHandler<UnmuteConversationCommand, ConversationActionResult>
{
    private readonly IMessagingService _messagingService;
    private readonly ICurrentUserService _currentUserService;

    public UnmuteConversationCommandHandler(
        IMessagingService messagingService,
        ICurrentUserService currentUserService)
    {
        _messagingService = messagingService;
        _currentUserService = currentUserService;
    }

    public async Task<ConversationActionResult> HandleAsync(UnmuteConversationCommand request, CancellationToken cancellationToken)
    {
        try
        {
            var userId = _currentUserService.UserId;
            await _messagingService.UnmuteConversationAsync(request.ConversationId, userId);
            return new ConversationActionResult { ConversationId = request.ConversationId, Success = true };
        }
        catch (Exception ex)
        {
            return new ConversationActionResult { ConversationId = request.ConversationId, Success = false, Error = ex.Message };
        }
    }
}
