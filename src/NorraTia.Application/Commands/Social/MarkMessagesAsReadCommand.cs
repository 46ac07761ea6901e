/*
 * Marks as read every unread message in a conversation that someone other than the given user
 * sent, then saves once. The handler returns true whether or not any message changed.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Social;

public class MarkMessagesAsReadCommand : ICommand<bool>
{
    public Guid ConversationId { get; set; }
    public Guid UserId { get; set; }
}

public class MarkMessagesAsReadCommandHandler : ICommandHandler<MarkMessagesAsReadCommand, bool>
{
    private readonly IApplicationDbContext _context;

    public MarkMessagesAsReadCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<bool> HandleAsync(
        MarkMessagesAsReadCommand command,
        CancellationToken cancellationToken = default)
    {
        // There is no try/catch here, so exceptions from the query or the save reach the caller
        // instead of turning into false.
        var messages = await _context.PrivateMessages
            .Where(m => m.ConversationId == command.ConversationId &&
                       m.SenderId != command.UserId &&
                       !m.IsRead)
            .ToListAsync(cancellationToken);

        // An empty set skips SaveChangesAsync entirely.
        if (!messages.Any())
        {
            return true;
        }

        foreach (var message in messages)
        {
            message.MarkAsRead();
        }

        await _context.SaveChangesAsync(cancellationToken);

        return true;
    }
}
