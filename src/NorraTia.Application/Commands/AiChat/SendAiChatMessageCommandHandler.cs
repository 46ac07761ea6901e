/*
 * Handles one chat message for the AI assistant, rejecting unauthenticated callers, callers with
 * no current tenant and blank messages. It then forwards the trimmed text, the optional
 * conversation id and any attachments to the chatbot service and copies its reply into the result.
 * Every failure, whether from a guard or an exception, comes back as Success false with a message
 * rather than as a thrown exception.
 */
using NorraTia.Application.DTOs.AiChat;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using NorraTia.Application.Common;

namespace NorraTia.Application.Commands.AiChat;

public class SendAiChatMessageCommand : ICommand<SendAiChatMessageResult>
{
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Passed to the chatbot service as is and may be null; the result reports the conversation id
    /// the service returns, not this value.
    /// </summary>
    public Guid? ConversationId { get; set; }
    public List<ChatAttachmentDto>? Attachments { get; set; }
}

/// <summary>
/// On failure only Success and ErrorMessage are meaningful and the rest keep their defaults, so
/// ConversationId is Guid.Empty, Response is empty and RetrievedSources is an empty list.
/// </summary>
public class SendAiChatMessageResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid ConversationId { get; set; }
    public string Response { get; set; } = string.Empty;
    public int TokensUsed { get; set; }
    public int ProcessingTimeMs { get; set; }
    public decimal EstimatedCostUsd { get; set; }
    public List<string> RetrievedSources { get; set; } = new();
}

public class SendAiChatMessageCommandHandler : ICommandHandler<SendAiChatMessageCommand, SendAiChatMessageResult>
{
    private readonly IAiChatbotService _chatbotService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITenantService _tenantService;
    private readonly ILogger<SendAiChatMessageCommandHandler> _logger;

    public SendAiChatMessageCommandHandler(
        IAiChatbotService chatbotService,
        ICurrentUserService currentUserService,
        ITenantService tenantService,
        ILogger<SendAiChatMessageCommandHandler> logger)
    {
        _chatbotService = chatbotService;
        _currentUserService = currentUserService;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<SendAiChatMessageResult> HandleAsync(SendAiChatMessageCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Validate user is authenticated
            if (!_currentUserService.IsAuthenticated)
            {
                return new SendAiChatMessageResult
                {
                    Success = false,
                    ErrorMessage = "User not authenticated"
                };
            }

            var userId = _currentUserService.UserId;
            // A missing tenant is coalesced to Guid.Empty so the single check below rejects both a
            // null and an empty tenant id.
            var organizationId = _tenantService.CurrentTenantId ?? Guid.Empty;

            if (organizationId == Guid.Empty)
            {
                return new SendAiChatMessageResult
                {
                    Success = false,
                    ErrorMessage = "No active organization"
                };
            }

            // Validate message
            if (string.IsNullOrWhiteSpace(command.Message))
            {
                // Whitespace-only text is rejected here, before the Trim in the service call; a
                // message like "  hi  " passes and is sent as "hi".
                return new SendAiChatMessageResult
                {
                    Success = false,
                    ErrorMessage = "Message cannot be empty"
                };
            }

            // The stopwatch times the whole service round trip for the log entry only; the result
            // reports the service's own ProcessingTimeMs instead, so the two figures can differ.
            var stopwatch = Stopwatch.StartNew();

            // Send message to AI chatbot service
            var response = await _chatbotService.SendMessageAsync(
                organizationId,
                userId,
                command.ConversationId,
                command.Message.Trim(),
                command.Attachments,
                cancellationToken);

            stopwatch.Stop();

            _logger.LogInformation(
                "AI chatbot response generated in {ElapsedMs}ms using {Tokens} tokens for user {UserId}",
                stopwatch.ElapsedMilliseconds,
                response.TokensUsed,
                userId);

            // Copies the service response field by field; processing time and cost are the
            // service's figures, not values computed here.
            return new SendAiChatMessageResult
            {
                Success = true,
                ConversationId = response.ConversationId,
                Response = response.Response,
                TokensUsed = response.TokensUsed,
                ProcessingTimeMs = response.ProcessingTimeMs,
                EstimatedCostUsd = response.EstimatedCostUsd,
                RetrievedSources = response.RetrievedSources
            };
        }
        catch (Exception ex)
        {
            // Any exception, including one from the chatbot call, is logged with full detail while
            // the caller receives only a generic retry message.
            _logger.LogError(ex, "Error processing AI chat message");

            return new SendAiChatMessageResult
            {
                Success = false,
                ErrorMessage = "An error occurred while processing your message. Please try again."
            };
        }
    }
}
