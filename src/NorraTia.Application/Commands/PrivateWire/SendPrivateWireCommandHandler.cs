/*
 * Sends a private wire from one user to another. The handler looks up the sender and recipient by
 * key and fails with a named message if either is missing. It then creates the wire through the
 * domain factory, saves it and maps it to a DTO seen from the sender's side. Any exception, from
 * the lookups, the factory or the save, becomes a failure result carrying the exception message
 * instead of being thrown.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.PrivateWire;
using NorraTia.SharedKernel;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Commands.PrivateWire;

public class SendPrivateWireCommandHandler : ICommandHandler<SendPrivateWireCommand, SendPrivateWireResult>
{
    private readonly IApplicationDbContext _context;

    public SendPrivateWireCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<SendPrivateWireResult> HandleAsync(SendPrivateWireCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Validate users exist
            var fromUser = await _context.Users.FindAsync(new object[] { command.FromUserId }, cancellationToken);
            // The sender is checked first, so when both ids are unknown the message names the
            // sender.
            if (fromUser == null)
            {
                return new SendPrivateWireResult
                {
                    Success = false,
                    ErrorMessage = "Sender not found"
                };
            }

            var toUser = await _context.Users.FindAsync(new object[] { command.ToUserId }, cancellationToken);
            if (toUser == null)
            {
                return new SendPrivateWireResult
                {
                    Success = false,
                    ErrorMessage = "Recipient not found"
                };
            }

            // Create the private wire
            var wire = Domain.Entities.PrivateWire.Create(command.FromUserId, command.ToUserId, command.Content);
            
            _context.PrivateWires.Add(wire);
            // Content is not checked in this handler, so any exception from the factory or this
            // save lands in the catch below.
            await _context.SaveChangesAsync(cancellationToken);

            // Return DTO
            var wireDto = new PrivateWireDto
            {
                Id = wire.Id,
                FromUserId = wire.FromUserId,
                FromUserName = fromUser.UserName ?? "Unknown",
                FromUserAvatarUrl = fromUser.ProfilePictureUrl ?? "",
                ToUserId = wire.ToUserId,
                ToUserName = toUser.UserName ?? "Unknown",
                Content = wire.Content,
                IsRead = wire.IsRead,
                ReadAt = wire.ReadAt,
                IsEdited = wire.IsEdited,
                EditedAt = wire.EditedAt,
                SentAt = wire.CreatedAt,
                IsOwnWire = true
            };

            // IsOwnWire is true because the DTO is built for the sender. A missing user name
            // becomes "Unknown" and a missing avatar becomes an empty string.
            return new SendPrivateWireResult
            {
                Success = true,
                Wire = wireDto
            };
        }
        catch (Exception ex)
        {
            return new SendPrivateWireResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
