/*
 * Moves a bad order into repair by loading it, calling StartRepair with the repairer and the
 * acting user, and saving. A missing or soft-deleted order gives a "not found" failure result. An
 * InvalidOperationException or ArgumentException from the call or the save becomes a failure
 * result with its message, and any other exception propagates.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.Application.Commands.BadOrders;

/// <summary>
/// Command to start repairs on a bad order
/// </summary>
public class StartRepairCommand : ICommand<StartRepairResult>
{
    public Guid BadOrderId { get; set; }
    /// <summary>
    /// Defaults to an empty string and is passed to StartRepair exactly as given.
    /// </summary>
    public string RepairedBy { get; set; } = string.Empty;
    public Guid? UserId { get; set; }
}

/// <summary>
/// Result of start repair operation
/// </summary>
public class StartRepairResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for StartRepairCommand
/// </summary>
public class StartRepairCommandHandler : ICommandHandler<StartRepairCommand, StartRepairResult>
{
    private readonly IApplicationDbContext _context;

    public StartRepairCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<StartRepairResult> HandleAsync(
        StartRepairCommand command,
        CancellationToken cancellationToken = default)
    {
        // Orders with DeletedAt set are excluded, so a soft-deleted order gets the "not found"
        // failure.
        var badOrder = await _context.BadOrders
            .Where(b => b.Id == command.BadOrderId && b.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        if (badOrder == null)
        {
            return new StartRepairResult
            {
                Success = false,
                ErrorMessage = "Bad order not found."
            };
        }

        try
        {
            // A null UserId is passed as null rather than as a string.
            badOrder.StartRepair(command.RepairedBy, command.UserId?.ToString());
            await _context.SaveChangesAsync(cancellationToken);

            return new StartRepairResult { Success = true };
        }
        catch (InvalidOperationException ex)
        {
            return new StartRepairResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
        catch (ArgumentException ex)
        {
            // ArgumentException is handled like InvalidOperationException, returning a failure
            // with its message.
            return new StartRepairResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
