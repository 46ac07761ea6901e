/*
 * Posts a chat message into a club organization. The message is saved only after three checks
 * pass: the organization exists and is not soft-deleted, its type is Club, and the sender has a
 * non-deleted membership in it. Building the entity is left to ClubChatMessage.Create. An
 * ArgumentException from Create becomes a failure result carrying the exception's message, while
 * any other exception propagates to the caller. On success the handler returns the new message's
 * Id and SentAt, taken from the entity.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.ClubChat;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.ClubChat;

public class SendClubChatMessageCommand : ICommand<Result<SendClubChatMessageResult>>
{
    public Guid OrganizationId { get; set; }
    public Guid UserId { get; set; }
    public string MessageText { get; set; } = string.Empty;
}

public class SendClubChatMessageCommandHandler
    : ICommandHandler<SendClubChatMessageCommand, Result<SendClubChatMessageResult>>
{
    private readonly IApplicationDbContext _context;

    public SendClubChatMessageCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Result<SendClubChatMessageResult>> HandleAsync(
        SendClubChatMessageCommand command,
        CancellationToken cancellationToken)
    {
        var org = await _context.Organizations
            .Where(o => o.Id == command.OrganizationId && o.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        if (org is null)
            return Result<SendClubChatMessageResult>.Failure("Organization not found.");

        if (org.Type != OrganizationType.Club)
            return Result<SendClubChatMessageResult>.Failure(
                "Chat is only available for club organizations.");

        // Any non-deleted membership qualifies, whatever its role.
        var isMember = await _context.OrganizationMemberships
            .AnyAsync(om => om.OrganizationId == command.OrganizationId
                         && om.UserId == command.UserId
                         && om.DeletedAt == null, cancellationToken);

        if (!isMember)
            return Result<SendClubChatMessageResult>.Failure(
                "User is not a member of this organization.");

        // The variable is declared outside the try block so that it can still be used after the
        // catch.
        ClubChatMessage message;
        try
        {
            message = ClubChatMessage.Create(
                command.OrganizationId,
                command.UserId,
                command.MessageText);
        }
        catch (ArgumentException ex)
        {
            return Result<SendClubChatMessageResult>.Failure(ex.Message);
        }

        // AddAsync only starts tracking the entity. Nothing is written until SaveChangesAsync on
        // the next line.
        await _context.ClubChatMessages.AddAsync(message, cancellationToken);
        await _context.SaveChangesAsync(cancellationToken);

        // Id and SentAt are read from the entity after the save.
        return Result<SendClubChatMessageResult>.Success(new SendClubChatMessageResult
        {
            MessageId = message.Id,
            SentAt = message.SentAt
        });
    }
}
