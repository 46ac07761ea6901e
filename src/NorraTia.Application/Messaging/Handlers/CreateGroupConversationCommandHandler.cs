/*
 * Handles group-conversation creation: the title and participant ids from the command go to the
 * messaging service, the requested avatar URL is optionally placed on the returned conversation,
 * the participant count is logged, and the new id comes back with IsExisting false. It never looks
 * up an existing conversation, so repeated commands call CreateGroupConversationAsync each time.
 * Exceptions are logged with the title and returned as a failed result.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Messaging.Commands;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Messaging.Handlers;

public class CreateGroupConversationCommandHandler : ICommandHandler<CreateGroupConversationCommand, CreateConversationResult>
{
    private readonly IMessagingService _messagingService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<CreateGroupConversationCommandHandler> _logger;

    public CreateGroupConversationCommandHandler(
        IMessagingService messagingService,
        ICurrentUserService currentUserService,
        ILogger<CreateGroupConversationCommandHandler> logger)
    {
        _messagingService = messagingService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<CreateConversationResult> HandleAsync(CreateGroupConversationCommand request, CancellationToken cancellationToken)
    {
        try
        {
            var conversation = await _messagingService.CreateGroupConversationAsync(request.Title, request.ParticipantIds);

            // Set avatar if provided
            if (!string.IsNullOrWhiteSpace(request.AvatarUrl))
            {
                // The avatar is assigned on the returned object after creation; a null, empty or
                // whitespace-only AvatarUrl leaves whatever value the service produced.
                conversation.GroupAvatarUrl = request.AvatarUrl;
            }

            _logger.LogInformation("Created group conversation {ConversationId} '{Title}' with {Count} participants",
                conversation.Id, request.Title, request.ParticipantIds.Count);

            return new CreateConversationResult
            {
                ConversationId = conversation.Id,
                IsExisting = false,
                Success = true
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating group conversation '{Title}'", request.Title);

            // The failure result sets no ConversationId, so callers should rely only on Success
            // and Error.
            return new CreateConversationResult
            {
                Success = false,
                Error = ex.Message
            };
        }
    }
}
