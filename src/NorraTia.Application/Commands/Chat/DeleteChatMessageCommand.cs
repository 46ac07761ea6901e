/*
 * Removes a chat message on behalf of its author. The handler loads the message by id and ignores
 * rows that already have DeletedAt set. It refuses any caller whose UserId differs from the
 * message's owner, then calls the entity's Delete with the caller's id and saves. Every outcome,
 * including a thrown exception, comes back as a DeleteChatMessageResult, so callers branch on
 * Success instead of catching.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Chat;

public class DeleteChatMessageCommand : ICommand<DeleteChatMessageResult>
{
    public Guid MessageId { get; set; }
    public Guid UserId { get; set; }
}

public class DeleteChatMessageResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class DeleteChatMessageCommandHandler : ICommandHandler<DeleteChatMessageCommand, DeleteChatMessageResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<DeleteChatMessageCommandHandler> _logger;

    public DeleteChatMessageCommandHandler(IApplicationDbContext context, ILogger<DeleteChatMessageCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<DeleteChatMessageResult> HandleAsync(DeleteChatMessageCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // A message that already carries DeletedAt counts as absent. A second delete of the
            // same id therefore returns "Message not found" instead of succeeding again.
            var message = await _context.ChatMessages
                .FirstOrDefaultAsync(m => m.Id == command.MessageId && m.DeletedAt == null, cancellationToken);

            if (message == null)
            {
                return new DeleteChatMessageResult { Success = false, ErrorMessage = "Message not found" };
            }

            // Verify user owns the message
            if (message.UserId != command.UserId)
            {
                return new DeleteChatMessageResult { Success = false, ErrorMessage = "Unauthorized to delete this message" };
            }

            // Mark as deleted
            message.Delete(command.UserId);

            // Nothing reaches the database until this save. A failed lookup or ownership check
            // returns earlier and leaves the row untouched.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Chat message deleted: MessageId={MessageId}", command.MessageId);

            return new DeleteChatMessageResult { Success = true };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting chat message");
            // Any exception, including the one raised when the token is cancelled, is logged and
            // turned into a failed result. Its text embeds the exception message.
            return new DeleteChatMessageResult { Success = false, ErrorMessage = $"Error: {ex.Message}" };
        }
    }
}
