using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Messaging.Commands;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Messaging.Handlers;

/// <summary>
/// Marks one message read for the current user through the messaging service.
/// </summary>
public class MarkMessageAsReadCommandHandler : ICommandHandler<MarkMessageAsReadCommand, MarkAsReadResult>
{
    private readonly IMessagingService _messagingService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<MarkMessageAsReadCommandHandler> _logger;

    public MarkMessageAsReadCommandHandler(
        IMessagingService messagingService,
        ICurrentUserService currentUserService,
        ILogger<MarkMessageAsReadCommandHandler> logger)
    {
        _messagingService = messagingService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    /// <summary>
    /// ReadAt is UTC. Failures come back as Success false with the exception message.
    /// </summary>
    public async Task<MarkAsReadResult> HandleAsync(MarkMessageAsReadCommand request, CancellationToken cancellationToken)
    {
        try
        {
            await _messagingService.MarkMessageAsReadAsync(request.MessageId, _currentUserService.UserId);
            return new MarkAsReadResult { Success = true, ReadAt = DateTime.UtcNow };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error marking message {MessageId} as read", request.MessageId);
            return new MarkAsReadResult { Success = false, Error = ex.Message };
        }
    }
}

/// <summary>
/// Marks a whole conversation read for the current user through the messaging service.
/// </summary>
public class MarkConversationAsReadCommandHandler : ICommandHandler<MarkConversationAsReadCommand, MarkAsReadResult>
{
    private readonly IMessagingService _messagingService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<MarkConversationAsReadCommandHandler> _logger;

    public MarkConversationAsReadCommandHandler(
        IMessagingService messagingService,
        ICurrentUserService currentUserService,
        ILogger<MarkConversationAsReadCommandHandler> logger)
    {
        _messagingService = messagingService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    /// <summary>
    /// ReadAt is UTC. Failures come back as Success false with the exception message.
    /// </summary>
    public async Task<MarkAsReadResult> HandleAsync(MarkConversationAsReadCommand request, CancellationToken cancellationToken)
    {
        try
        {
            await _messagingService.MarkConversationAsReadAsync(request.ConversationId, _currentUserService.UserId);
            return new MarkAsReadResult { Success = true, ReadAt = DateTime.UtcNow };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error marking conversation {ConversationId} as read", request.ConversationId);
            return new MarkAsReadResult { Success = false, Error = ex.Message };
        }
    }
}
