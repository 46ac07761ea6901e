/*
 * Records the end of repairs on a bad order: it loads the order, hands the summary, actual cost
 * and acting user to CompleteRepair, then saves. Missing and soft-deleted orders give a "not
 * found" failure result. An InvalidOperationException or ArgumentException raised during the call
 * or the save becomes a failure result carrying the exception message. Other exceptions propagate.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.Application.Commands.BadOrders;

/// <summary>
/// Command to complete repairs on a bad order
/// </summary>
public class CompleteRepairCommand : ICommand<CompleteRepairResult>
{
    public Guid BadOrderId { get; set; }
    /// <summary>
    /// Defaults to an empty string and is passed to CompleteRepair exactly as given.
    /// </summary>
    public string RepairSummary { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a completion can be recorded without a cost.
    /// </summary>
    public decimal? ActualCost { get; set; }
    public Guid? UserId { get; set; }
}

/// <summary>
/// Result of complete repair operation
/// </summary>
public class CompleteRepairResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for CompleteRepairCommand
/// </summary>
public class CompleteRepairCommandHandler : ICommandHandler<CompleteRepairCommand, CompleteRepairResult>
{
    private readonly IApplicationDbContext _context;

    public CompleteRepairCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<CompleteRepairResult> HandleAsync(
        CompleteRepairCommand command,
        CancellationToken cancellationToken = default)
    {
        var badOrder = await _context.BadOrders
            .Where(b => b.Id == command.BadOrderId && b.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        if (badOrder == null)
        {
            return new CompleteRepairResult
            {
                Success = false,
                ErrorMessage = "Bad order not found."
            };
        }

        try
        {
            // A null UserId reaches CompleteRepair as null; otherwise its string form is passed.
            badOrder.CompleteRepair(command.RepairSummary, command.ActualCost, command.UserId?.ToString());
            await _context.SaveChangesAsync(cancellationToken);

            return new CompleteRepairResult { Success = true };
        }
        catch (InvalidOperationException ex)
        {
            return new CompleteRepairResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
        catch (ArgumentException ex)
        {
            // ArgumentException gets the same treatment as InvalidOperationException: a failure
            // result with the exception's message.
            return new CompleteRepairResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
