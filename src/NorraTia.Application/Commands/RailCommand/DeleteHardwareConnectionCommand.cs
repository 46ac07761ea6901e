/*
 * Soft-deletes a layout hardware connection by id unless it is currently claimed, and reports the
 * outcome as a result with a message instead of throwing. A claimed connection is left unchanged,
 * and the message names the claiming machine.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class DeleteHardwareConnectionCommand : ICommand<DeleteHardwareConnectionResult>
{
    public Guid ConnectionId { get; set; }
    public string Source { get; set; } = "web";
}

public class DeleteHardwareConnectionResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class DeleteHardwareConnectionCommandHandler : ICommandHandler<DeleteHardwareConnectionCommand, DeleteHardwareConnectionResult>
{
    private readonly IApplicationDbContext _context;

    public DeleteHardwareConnectionCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<DeleteHardwareConnectionResult> HandleAsync(DeleteHardwareConnectionCommand command, CancellationToken cancellationToken = default)
    {
        // This lookup matches on the id alone, with no tenant or DeletedAt condition.
        var connection = await _context.LayoutHardwareConnections
            .FirstOrDefaultAsync(c => c.Id == command.ConnectionId, cancellationToken);

        if (connection is null)
            return new DeleteHardwareConnectionResult { Success = false, ErrorMessage = "Connection not found" };

        // The claim is checked before anything changes, so a refused request saves nothing.
        if (connection.IsClaimed)
            return new DeleteHardwareConnectionResult { Success = false, ErrorMessage = $"Cannot delete — connection is claimed by {connection.ClaimedByMachine}. Release from UE5 first." };

        connection.DeletedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync(cancellationToken);
        return new DeleteHardwareConnectionResult { Success = true };
    }
}
