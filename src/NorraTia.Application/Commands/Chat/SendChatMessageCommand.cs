/*
 * Posts a chat message into an organization for the current tenant. The handler first reads the
 * tenant id from ITenantService and requires the command's OrganizationId to equal it. It then
 * confirms that organization exists and has no DeletedAt. Only then does it build the entity
 * through ChatMessage.Create, add it and save. On success the result carries the new message's id
 * and CreatedAt. Every failure, including exceptions, returns Success false with a message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Chat;

public class SendChatMessageCommand : ICommand<SendChatMessageResult>
{
    public Guid OrganizationId { get; set; }
    public Guid UserId { get; set; }
    public string Message { get; set; } = string.Empty;
    public Guid? ReplyToMessageId { get; set; }
}

public class SendChatMessageResult
{
    public bool Success { get; set; }
    public Guid MessageId { get; set; }
    public DateTime? SentAt { get; set; }
    public string? ErrorMessage { get; set; }
}

public class SendChatMessageCommandHandler : ICommandHandler<SendChatMessageCommand, SendChatMessageResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<SendChatMessageCommandHandler> _logger;

    public SendChatMessageCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<SendChatMessageCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<SendChatMessageResult> HandleAsync(SendChatMessageCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Without a tenant in context the command is refused before any database access.
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new SendChatMessageResult { Success = false, ErrorMessage = "No tenant context available" };
            }

            // Verify organization exists and belongs to the current tenant
            if (command.OrganizationId != tenantId.Value)
            {
                // The organization id must equal the tenant id. A mismatch gets the same
                // "Organization not found" text as a missing row, so a caller cannot tell the two
                // cases apart from the result.
                return new SendChatMessageResult { Success = false, ErrorMessage = "Organization not found" };
            }

            // This lookup still runs after the id check, because the id check alone would accept
            // an organization whose DeletedAt is set.
            var organization = await _context.Organizations
                .FirstOrDefaultAsync(o => o.Id == command.OrganizationId && o.DeletedAt == null, cancellationToken);

            if (organization == null)
            {
                // A soft-deleted organization also yields "Organization not found", so no message
                // is created for it.
                return new SendChatMessageResult { Success = false, ErrorMessage = "Organization not found" };
            }

            // Create chat message
            var chatMessage = ChatMessage.Create(
                command.OrganizationId,
                command.UserId,
                command.Message,
                command.ReplyToMessageId
            );

            // AddAsync only starts tracking the entity. The row is written by the save on the next
            // line, and if that save throws, the catch reports failure.
            await _context.ChatMessages.AddAsync(chatMessage, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Chat message sent: MessageId={MessageId}, OrganizationId={OrganizationId}",
                chatMessage.Id, command.OrganizationId);

            // MessageId and SentAt are read from the entity after the save. SentAt is nullable in
            // the result, but it is filled on this path.
            return new SendChatMessageResult
            {
                Success = true,
                MessageId = chatMessage.Id,
                SentAt = chatMessage.CreatedAt
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending chat message");
            // Failures from Create, AddAsync or the save are logged and returned with the
            // exception text. No partially built result escapes.
            return new SendChatMessageResult { Success = false, ErrorMessage = $"Error: {ex.Message}" };
        }
    }
}
