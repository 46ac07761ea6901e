/*
 * Sends a message as the current user through the messaging service and maps the returned message
 * into a SendMessageResult. When the command carries attachment URLs, they are serialized to a
 * JSON array string on the returned message's Attachments property, and the same list is echoed
 * back in the result. A failure in any step is logged and returned as Success = false with the
 * exception message, and all message fields are left at their defaults.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Messaging.Commands;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Messaging.Handlers;

/// <summary>
/// Handles sending a message to a conversation
/// </summary>
public class SendMessageCommandHandler : ICommandHandler<SendMessageCommand, SendMessageResult>
{
    private readonly IMessagingService _messagingService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<SendMessageCommandHandler> _logger;

    public SendMessageCommandHandler(
        IMessagingService messagingService,
        ICurrentUserService currentUserService,
        ILogger<SendMessageCommandHandler> logger)
    {
        _messagingService = messagingService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<SendMessageResult> HandleAsync(
        SendMessageCommand request,
        CancellationToken cancellationToken)
    {
        try
        {
            var userId = _currentUserService.UserId;

            var message = await _messagingService.SendMessageAsync(
                request.ConversationId,
                userId,
                request.Content,
                request.MessageType,
                request.ReplyToMessageId);

            // Handle attachments if provided
            if (request.AttachmentUrls?.Count > 0)
            {
                // Only reached when the list has at least one entry, so a null or empty list
                // leaves Attachments as the service returned it. For example, the list a.png and
                // b.pdf becomes the string ["a.png","b.pdf"].
                message.Attachments = JsonSerializer.Serialize(request.AttachmentUrls);
            }

            _logger.LogInformation(
                "Message {MessageId} sent to conversation {ConversationId} by user {UserId}",
                message.Id, request.ConversationId, userId);

            // Content, type and timestamp are read from the returned message rather than the
            // command, so any values the service sets or changes are the ones reported.
            return new SendMessageResult
            {
                MessageId = message.Id,
                ConversationId = message.ConversationId,
                SenderId = message.SenderId,
                Content = message.Content,
                MessageType = message.MessageType,
                SentAt = message.SentAt,
                AttachmentUrls = request.AttachmentUrls,
                Success = true
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error sending message to conversation {ConversationId}",
                request.ConversationId);

            return new SendMessageResult
            {
                Success = false,
                Error = ex.Message
            };
        }
    }
}
