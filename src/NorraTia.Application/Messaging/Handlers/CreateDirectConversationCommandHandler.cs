/*
 * Handles direct-conversation creation for the current user as a get-or-create: it first asks the
 * messaging service for a direct conversation between the two users and returns that one, creating
 * a new conversation only when the lookup returns null. Both paths log the outcome and return
 * Success true, with IsExisting telling the caller which path ran. Any exception is logged with
 * the other user's id and reported as a failed result instead of propagating.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Messaging.Commands;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Messaging.Handlers;

public class CreateDirectConversationCommandHandler : ICommandHandler<CreateDirectConversationCommand, CreateConversationResult>
{
    private readonly IMessagingService _messagingService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<CreateDirectConversationCommandHandler> _logger;

    public CreateDirectConversationCommandHandler(
        IMessagingService messagingService,
        ICurrentUserService currentUserService,
        ILogger<CreateDirectConversationCommandHandler> logger)
    {
        _messagingService = messagingService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<CreateConversationResult> HandleAsync(CreateDirectConversationCommand request, CancellationToken cancellationToken)
    {
        try
        {
            var userId = _currentUserService.UserId;

            // Check if conversation already exists between these users
            var existingConversation = await _messagingService.GetDirectConversationAsync(userId, request.OtherUserId);
            // When the lookup finds a conversation, this branch returns early, so
            // CreateDirectConversationAsync is not called and IsExisting is true.
            if (existingConversation is not null)
            {
                _logger.LogInformation("Returning existing conversation {ConversationId} between {User1Id} and {User2Id}",
                    existingConversation.Id, userId, request.OtherUserId);

                return new CreateConversationResult
                {
                    ConversationId = existingConversation.Id,
                    IsExisting = true,
                    Success = true
                };
            }

            // Create new conversation
            var conversation = await _messagingService.CreateDirectConversationAsync(userId, request.OtherUserId);

            _logger.LogInformation("Created new conversation {ConversationId} between {User1Id} and {User2Id}",
                conversation.Id, userId, request.OtherUserId);

            return new CreateConversationResult
            {
                ConversationId = conversation.Id,
                IsExisting = false,
                Success = true
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating direct conversation with user {OtherUserId}", request.OtherUserId);

            // Unlike the success paths, the failure result leaves ConversationId and IsExisting
            // unset, so callers should read only Success and Error here.
            return new CreateConversationResult
            {
                Success = false,
                Error = ex.Message
            };
        }
    }
}
