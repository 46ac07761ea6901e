/*
 * Opens a bad order against a piece of rolling stock. The handler first checks that the stock
 * exists, belongs to the command's organization and is not soft-deleted. It then builds the order
 * through BadOrder.Create with the required fields and applies each optional detail with a
 * separate call, made only when its inputs are present. The finished entity is added and saved in
 * one SaveChangesAsync, so nothing is written when the rolling-stock check fails. Exceptions from
 * the domain calls or the save are not caught here.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.Application.Commands.BadOrders;

/// <summary>
/// Command to create a new bad order
/// </summary>
public class CreateBadOrderCommand : ICommand<CreateBadOrderResult>
{
    public Guid OrganizationId { get; set; }
    public Guid RollingStockId { get; set; }
    public BadOrderCategory DefectCategory { get; set; }
    public string DefectDescription { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to Serious when the caller does not set it.
    /// </summary>
    public BadOrderSeverity Severity { get; set; } = BadOrderSeverity.Serious;
    public string InspectorName { get; set; }
    public string LocationFound { get; set; }
    public string? TagNumber { get; set; }
    public int? EstimatedRepairDays { get; set; }
    public string? RepairNotes { get; set; }
    public string? PartsNeeded { get; set; }
    public decimal? EstimatedCost { get; set; }
    /// <summary>
    /// A bool defaults to false, and false makes the handler apply movement restrictions, so a
    /// caller that leaves CanMove unset gets a restricted order.
    /// </summary>
    public bool CanMove { get; set; }
    public string? MovementRestrictions { get; set; }
    public string? RIPTrackAssignment { get; set; }
    public Guid? UserId { get; set; }
}

/// <summary>
/// Result of create bad order operation
/// </summary>
public class CreateBadOrderResult
{
    public bool Success { get; set; }
    public Guid BadOrderId { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for CreateBadOrderCommand
/// </summary>
public class CreateBadOrderCommandHandler : ICommandHandler<CreateBadOrderCommand, CreateBadOrderResult>
{
    private readonly IApplicationDbContext _context;

    public CreateBadOrderCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<CreateBadOrderResult> HandleAsync(
        CreateBadOrderCommand command,
        CancellationToken cancellationToken = default)
    {
        // Validate rolling stock exists
        var rollingStock = await _context.RollingStocks
            .Where(r => r.Id == command.RollingStockId && r.OrganizationId == command.OrganizationId && r.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        // Because of the organization filter, stock from another organization gets the same
        // failure as stock that does not exist.
        if (rollingStock == null)
        {
            return new CreateBadOrderResult
            {
                Success = false,
                ErrorMessage = "Rolling stock not found or does not belong to your organization."
            };
        }

        // Only createdBy is named; the other arguments are positional and must follow the
        // factory's parameter order.
        var badOrder = BadOrder.Create(
            command.OrganizationId,
            command.RollingStockId,
            command.DefectCategory,
            command.DefectDescription,
            command.Severity,
            command.InspectorName,
            command.LocationFound,
            createdBy: command.UserId?.ToString());

        // Whitespace-only tag numbers are skipped, the same as null.
        if (!string.IsNullOrWhiteSpace(command.TagNumber))
        {
            badOrder.SetTagNumber(command.TagNumber, command.UserId?.ToString());
        }

        // The repair plan is set if any one of its four inputs is given; for example,
        // EstimatedCost 500 alone triggers the call, with null days, notes and parts.
        if (command.EstimatedRepairDays.HasValue || command.EstimatedCost.HasValue ||
            !string.IsNullOrWhiteSpace(command.RepairNotes) || !string.IsNullOrWhiteSpace(command.PartsNeeded))
        {
            badOrder.UpdateRepairPlan(
                estimatedDays: command.EstimatedRepairDays,
                repairNotes: command.RepairNotes,
                partsNeeded: command.PartsNeeded,
                estimatedCost: command.EstimatedCost,
                updatedBy: command.UserId?.ToString());
        }

        // Restrictions are applied when movement is not allowed or restriction text is present.
        // CanMove false with no text calls it with (false, null), and CanMove true with text calls
        // it with (true, text). CanMove true with no text skips the call.
        if (!command.CanMove || !string.IsNullOrWhiteSpace(command.MovementRestrictions))
        {
            badOrder.SetMovementRestrictions(
                command.CanMove,
                command.MovementRestrictions,
                command.UserId?.ToString());
        }

        if (!string.IsNullOrWhiteSpace(command.RIPTrackAssignment))
        {
            // Only the track text comes from the command; this handler always passes null as the
            // second argument.
            badOrder.AssignToRIPTrack(
                command.RIPTrackAssignment,
                null,
                command.UserId?.ToString());
        }

        // The order is tracked only after all optional setters have run, and then one save writes
        // it.
        await _context.BadOrders.AddAsync(badOrder, cancellationToken);
        await _context.SaveChangesAsync(cancellationToken);

        return new CreateBadOrderResult
        {
            Success = true,
            BadOrderId = badOrder.Id
        };
    }
}
