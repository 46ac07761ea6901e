/*
 * Replaces the text of a chat message, but only for the user who owns it. The handler looks the
 * message up by id and skips rows whose DeletedAt is set. It rejects a caller whose UserId does
 * not match the owner, passes the new text to the entity's Edit and saves. Failures, thrown ones
 * included, are returned as an EditChatMessageResult with Success false and a message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Chat;

public class EditChatMessageCommand : ICommand<EditChatMessageResult>
{
    public Guid MessageId { get; set; }
    public Guid UserId { get; set; }
    public string NewMessage { get; set; } = string.Empty;
}

public class EditChatMessageResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class EditChatMessageCommandHandler : ICommandHandler<EditChatMessageCommand, EditChatMessageResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<EditChatMessageCommandHandler> _logger;

    public EditChatMessageCommandHandler(IApplicationDbContext context, ILogger<EditChatMessageCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<EditChatMessageResult> HandleAsync(EditChatMessageCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var message = await _context.ChatMessages
                .FirstOrDefaultAsync(m => m.Id == command.MessageId && m.DeletedAt == null, cancellationToken);

            // A deleted message is not found here, so its text cannot be edited once DeletedAt is
            // set.
            if (message == null)
            {
                return new EditChatMessageResult { Success = false, ErrorMessage = "Message not found" };
            }

            // Verify user owns the message
            if (message.UserId != command.UserId)
            {
                return new EditChatMessageResult { Success = false, ErrorMessage = "Unauthorized to edit this message" };
            }

            // The handler itself does no check on NewMessage. If the caller never sets it, the
            // value passed is an empty string.
            message.Edit(command.NewMessage);

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Chat message edited: MessageId={MessageId}", command.MessageId);

            return new EditChatMessageResult { Success = true };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error editing chat message");
            // Exceptions from the lookup, Edit or the save all end here and become a failed result
            // that carries the exception text.
            return new EditChatMessageResult { Success = false, ErrorMessage = $"Error: {ex.Message}" };
        }
    }
}
