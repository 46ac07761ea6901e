/*
 * Soft-deletes a wire for its author. HandleAsync looks the wire up within the command's
 * organization and rejects it if it is missing, already deleted or owned by another user.
 * Otherwise it stamps the deletion fields and saves. Every outcome, including exceptions, comes
 * back as a DeleteWireResult instead of being thrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Commands.Social;

public class DeleteWireCommand
{
    public Guid WireId { get; set; }
    public Guid UserId { get; set; }
    public Guid OrganizationId { get; set; }
}

public class DeleteWireResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class DeleteWireCommandHandler
{
    private readonly IApplicationDbContext _context;

    public DeleteWireCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<DeleteWireResult> HandleAsync(
        DeleteWireCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The DeletedAt == null filter makes a repeated delete of the same wire return "Wire
            // not found" instead of stamping it again.
            var wire = await _context.Wires
                .FirstOrDefaultAsync(w => w.Id == command.WireId &&
                                         w.OrganizationId == command.OrganizationId &&
                                         w.DeletedAt == null,
                    cancellationToken);

            if (wire == null)
            {
                return new DeleteWireResult
                {
                    Success = false,
                    ErrorMessage = "Wire not found"
                };
            }

            // Verify ownership
            if (wire.UserId != command.UserId)
            {
                return new DeleteWireResult
                {
                    Success = false,
                    ErrorMessage = "You can only delete your own wires"
                };
            }

            // Soft delete
            wire.DeletedAt = DateTime.UtcNow;
            // DeletedBy stores the acting user's Guid as a string, next to the UTC deletion time
            // set just above.
            wire.DeletedBy = command.UserId.ToString();

            await _context.SaveChangesAsync(cancellationToken);

            return new DeleteWireResult
            {
                Success = true
            };
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation through the token, becomes a failed result
            // that carries the exception message.
            return new DeleteWireResult
            {
                Success = false,
                ErrorMessage = $"Failed to delete wire: {ex.Message}"
            };
        }
    }
}
