/*
 * Handles the archive command by passing the conversation id and the current user's id to the
 * messaging service, and reports the outcome as a result object instead of throwing. Any exception
 * from the user lookup or the service call is logged with the conversation id and turned into a
 * failed result carrying the exception message, so callers must check Success rather than catch
 * exceptions.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Messaging.Commands;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Messaging.Handlers;

public class ArchiveConversationCommandHandler : ICommandHandler<ArchiveConversationCommand, ConversationActionResult>
{
    private readonly IMessagingService _messagingService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<ArchiveConversationCommandHandler> _logger;

    public ArchiveConversationCommandHandler(
        IMessagingService messagingService,
        ICurrentUserService currentUserService,
        ILogger<ArchiveConversationCommandHandler> logger)
    {
        _messagingService = messagingService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<ConversationActionResult> HandleAsync(ArchiveConversationCommand request, CancellationToken cancellationToken)
    {
        try
        {
            var userId = _currentUserService.UserId;
            await _messagingService.ArchiveConversationAsync(request.ConversationId, userId);
            // The result echoes the request's conversation id on both the success and the failure
            // path, so a caller can match it to its request.
            return new ConversationActionResult { ConversationId = request.ConversationId, Success = true };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error archiving conversation {ConversationId}", request.ConversationId);
            return new ConversationActionResult { ConversationId = request.ConversationId, Success = false, Error = ex.Message };
        }
    }
}
