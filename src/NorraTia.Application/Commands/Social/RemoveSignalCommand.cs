/*
 * Withdraws a user's signal on a wire. HandleAsync soft-deletes the live signal and lowers the
 * wire's SignalCount in the same save. A second save then lowers the giver's TotalSignalsGiven and
 * the wire author's TotalSignalsReceived. Each counter stops at zero, and every outcome, including
 * exceptions, is returned as a RemoveSignalResult.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;

namespace NorraTia.Application.Commands.Social;

public class RemoveSignalCommand
{
    public Guid WireId { get; set; }
    public Guid UserId { get; set; }
    public Guid OrganizationId { get; set; }
}

public class RemoveSignalResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class RemoveSignalCommandHandler
{
    private readonly IApplicationDbContext _context;

    public RemoveSignalCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<RemoveSignalResult> HandleAsync(
        RemoveSignalCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Find signal
            var signal = await _context.Signals
                .FirstOrDefaultAsync(s => s.WireId == command.WireId &&
                                        s.UserId == command.UserId &&
                                        s.DeletedAt == null,
                    cancellationToken);

            // If there is no live signal for this wire and user, the result is "Signal not found",
            // so a second removal decrements nothing.
            if (signal == null)
            {
                return new RemoveSignalResult
                {
                    Success = false,
                    ErrorMessage = "Signal not found"
                };
            }

            // Soft delete signal
            signal.DeletedAt = DateTime.UtcNow;
            signal.DeletedBy = command.UserId.ToString();

            // Update wire signal count
            var wire = await _context.Wires
                .IgnoreQueryFilters()
                .FirstOrDefaultAsync(w => w.Id == command.WireId && w.DeletedAt == null,
                    cancellationToken);

            // If the wire is missing or soft-deleted, the signal is still soft-deleted, but
            // neither the wire count nor the receiver counter changes.
            if (wire != null && wire.SignalCount > 0)
            {
                wire.SignalCount--;
            }

            await _context.SaveChangesAsync(cancellationToken);

            // Example: a giver with TotalSignalsGiven 3 drops to 2, while a giver at 0 stays at 0.
            var giverProgress = await _context.TelegraphOperatorProgress
                .FirstOrDefaultAsync(p => p.UserId == command.UserId, cancellationToken);
            if (giverProgress != null && giverProgress.TotalSignalsGiven > 0)
            {
                giverProgress.TotalSignalsGiven--;
            }

            // The author's progress row is found through wire.UserId, hence this null check.
            if (wire != null)
            {
                var receiverProgress = await _context.TelegraphOperatorProgress
                    .FirstOrDefaultAsync(p => p.UserId == wire.UserId, cancellationToken);
                if (receiverProgress != null && receiverProgress.TotalSignalsReceived > 0)
                {
                    receiverProgress.TotalSignalsReceived--;
                }
            }

            await _context.SaveChangesAsync(cancellationToken);

            return new RemoveSignalResult
            {
                Success = true
            };
        }
        catch (Exception ex)
        {
            return new RemoveSignalResult
            {
                Success = false,
                ErrorMessage = $"Failed to remove signal: {ex.Message}"
            };
        }
    }
}
