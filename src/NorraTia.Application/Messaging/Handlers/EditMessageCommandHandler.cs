using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Messaging.Commands;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Messaging.Handlers;

/// <summary>
/// Handles editing messages
/// </summary>
public class EditMessageCommandHandler : ICommandHandler<EditMessageCommand, EditMessageResult>
{
    private readonly IMessagingService _messagingService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<EditMessageCommandHandler> _logger;

    public EditMessageCommandHandler(
        IMessagingService messagingService,
        ICurrentUserService currentUserService,
        ILogger<EditMessageCommandHandler> logger)
    {
        _messagingService = messagingService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<EditMessageResult> HandleAsync(EditMessageCommand request, CancellationToken cancellationToken)
    {
        try
        {
            var userId = _currentUserService.UserId;

            var message = await _messagingService.EditMessageAsync(
                request.MessageId,
                userId,
                request.NewContent);

            _logger.LogInformation(
                "Message {MessageId} edited by user {UserId}",
                request.MessageId, userId);

            return new EditMessageResult
            {
                MessageId = message.Id,
                Content = message.Content,
                EditedAt = message.EditedAt ?? DateTime.UtcNow,
                Success = true
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error editing message {MessageId}", request.MessageId);

            return new EditMessageResult
            {
                Success = false,
                Error = ex.Message
            };
        }
    }
}
