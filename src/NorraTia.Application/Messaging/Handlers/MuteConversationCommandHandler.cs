/*
 * Handles muting a conversation for the current user by passing the conversation id and user id to
 * the messaging service. Unlike the archive, leave and delete handlers, it takes no logger, so
 * failures are not logged here; any exception is caught and returned as a failed result with the
 * exception message and the requested conversation id.
 */
using NorraTia.Application.Interfaces;
using NorraTia.Application.Messaging.Commands;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Messaging.Handlers;

public class MuteConversationCommandHandler : ICommandHandler<MuteConversationCommand, ConversationActionResult>
{
    private readonly IMessagingService _messagingService;
    private readonly ICurrentUserService _currentUserService;

    public MuteConversationCommandHandler(
        IMessagingService messagingService,
        ICurrentUserService currentUserService)
    {
        _messagingService = messagingService;
        _currentUserService = currentUserService;
    }

    public async Task<ConversationActionResult> HandleAsync(MuteConversationCommand request, CancellationToken cancellationToken)
    {
        try
        {
            var userId = _currentUserService.UserId;
            await _messagingService.MuteConversationAsync(request.ConversationId, userId);
            return new ConversationActionResult { ConversationId = request.ConversationId, Success = true };
        }
        catch (Exception ex)
        {
            return new ConversationActionResult { ConversationId = request.ConversationId, Success = false, Error = ex.Message };
        }
    }
}
