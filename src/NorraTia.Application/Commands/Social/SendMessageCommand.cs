/*
 * Sends a private text message into a conversation. The handler trims the content, creates a
 * Text-type PrivateMessage for the given sender and organization, saves it, and returns the
 * message's id.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Social;

/// <summary>
/// Command to send a private message in a conversation
/// </summary>
public class SendMessageCommand : ICommand<Guid>
{
    public Guid ConversationId { get; set; }
    public Guid SenderId { get; set; }
    public Guid OrganizationId { get; set; }
    public string Content { get; set; } = string.Empty;
}

/// <summary>
/// Handler for sending a private message
/// </summary>
public class SendMessageCommandHandler : ICommandHandler<SendMessageCommand, Guid>
{
    private readonly IApplicationDbContext _context;

    public SendMessageCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Guid> HandleAsync(SendMessageCommand command, CancellationToken cancellationToken = default)
    {
        // Only surrounding whitespace is removed, so "  hi " is stored as "hi".
        var message = PrivateMessage.Create(
            command.ConversationId,
            command.SenderId,
            command.Content.Trim(),
            command.OrganizationId,
            MessageType.Text);

        _context.PrivateMessages.Add(message);
        await _context.SaveChangesAsync(cancellationToken);

        // The id is read after the save completes.
        return message.Id;
    }
}
