/*
 * Handles message deletion on behalf of the current user: the message id and the user's id go to
 * the messaging service, a success is logged with both ids, and the outcome is returned as a
 * result object. Any exception from the user lookup, the service call or the success log is
 * caught, logged with the message id, and reported as a failed result carrying its message.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Messaging.Commands;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Messaging.Handlers;

public class DeleteMessageCommandHandler : ICommandHandler<DeleteMessageCommand, DeleteMessageResult>
{
    private readonly IMessagingService _messagingService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<DeleteMessageCommandHandler> _logger;

    public DeleteMessageCommandHandler(
        IMessagingService messagingService,
        ICurrentUserService currentUserService,
        ILogger<DeleteMessageCommandHandler> logger)
    {
        _messagingService = messagingService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<DeleteMessageResult> HandleAsync(DeleteMessageCommand request, CancellationToken cancellationToken)
    {
        try
        {
            var userId = _currentUserService.UserId;
            await _messagingService.DeleteMessageAsync(request.MessageId, userId);

            _logger.LogInformation("Message {MessageId} deleted by user {UserId}", request.MessageId, userId);

            return new DeleteMessageResult
            {
                MessageId = request.MessageId,
                Success = true
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting message {MessageId}", request.MessageId);
            // Both results echo the requested MessageId, so a caller can match a failure to the
            // message it asked about.
            return new DeleteMessageResult
            {
                MessageId = request.MessageId,
                Success = false,
                Error = ex.Message
            };
        }
    }
}
