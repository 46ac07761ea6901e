/*
 * Soft-deletes a club chat message, but only when the requester wrote it or holds the Moderator
 * role in the message's organization. The handler loads the message, checks authorship, then
 * checks for a non-deleted moderator membership, and saves the change through the shared context.
 * Each failed check returns a failure result with a message instead of throwing.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.ClubChat;

public class DeleteClubChatMessageCommand : ICommand<Result>
{
    public Guid MessageId { get; set; }
    public Guid RequestingUserId { get; set; }
}

public class DeleteClubChatMessageCommandHandler
    : ICommandHandler<DeleteClubChatMessageCommand, Result>
{
    private readonly IApplicationDbContext _context;

    public DeleteClubChatMessageCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result> HandleAsync(
        DeleteClubChatMessageCommand command,
        CancellationToken cancellationToken)
    {
        // Messages that already have DeletedAt set are filtered out, so a second delete of the
        // same message returns "Message not found." and does not stamp it again.
        var message = await _context.ClubChatMessages
            .Where(m => m.Id == command.MessageId && m.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        if (message is null)
            return Result.Failure("Message not found.");

        var isAuthor = message.UserId == command.RequestingUserId;
        // The moderator check looks only at the message's own organization. A moderator role in
        // another organization, or a soft-deleted membership, does not count. The query runs even
        // when the requester is already the author.
        var isModerator = await _context.OrganizationMemberships
            .AnyAsync(
                om => om.OrganizationId == message.OrganizationId
                   && om.UserId == command.RequestingUserId
                   && om.Role == Domain.Enums.OrganizationRole.Moderator
                   && om.DeletedAt == null,
                cancellationToken);

        if (!isAuthor && !isModerator)
            return Result.Failure("You do not have permission to delete this message.");

        // The requester's id is passed here whether they qualified as the author or as a
        // moderator.
        message.MarkAsDeletedByModerator(command.RequestingUserId);
        await _context.SaveChangesAsync(cancellationToken);
        return Result.Success();
    }
}
