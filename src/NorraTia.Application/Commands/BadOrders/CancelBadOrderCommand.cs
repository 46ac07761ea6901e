/*
 * Cancels an existing bad order by loading it, calling its Cancel method and saving. A missing or
 * soft-deleted order yields a "not found" failure result. An InvalidOperationException from the
 * cancel or the save is returned as a failure carrying its message, while other exceptions pass to
 * the caller.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.Application.Commands.BadOrders;

/// <summary>
/// Command to cancel a bad order
/// </summary>
public class CancelBadOrderCommand : ICommand<CancelBadOrderResult>
{
    public Guid BadOrderId { get; set; }
    /// <summary>
    /// Optional; it reaches Cancel as its string form, or as null when absent.
    /// </summary>
    public Guid? UserId { get; set; }
}

/// <summary>
/// Result of cancel bad order operation
/// </summary>
public class CancelBadOrderResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for CancelBadOrderCommand
/// </summary>
public class CancelBadOrderCommandHandler : ICommandHandler<CancelBadOrderCommand, CancelBadOrderResult>
{
    private readonly IApplicationDbContext _context;

    public CancelBadOrderCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<CancelBadOrderResult> HandleAsync(
        CancelBadOrderCommand command,
        CancellationToken cancellationToken = default)
    {
        // Rows with a DeletedAt value are excluded, so a soft-deleted order reads as not found.
        var badOrder = await _context.BadOrders
            .Where(b => b.Id == command.BadOrderId && b.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        if (badOrder == null)
        {
            return new CancelBadOrderResult
            {
                Success = false,
                ErrorMessage = "Bad order not found."
            };
        }

        try
        {
            badOrder.Cancel(command.UserId?.ToString());
            await _context.SaveChangesAsync(cancellationToken);

            return new CancelBadOrderResult { Success = true };
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException becomes a failure result here; any other exception
            // type propagates to the caller.
            return new CancelBadOrderResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
