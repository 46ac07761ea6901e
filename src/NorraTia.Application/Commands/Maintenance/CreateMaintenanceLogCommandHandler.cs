/*
 * Creates one completed maintenance record for a piece of rolling stock and returns it as a log
 * DTO. The handler validates the command and takes the organization from the context's current
 * tenant. It checks that the rolling stock, and any performer named, belong to that organization,
 * then builds the record through the domain factory and its Complete step before setting the
 * optional time and hours. After the record is saved, the DTO is built from the saved record plus
 * the rolling stock's name. Failures come back as Result values, and exceptions are caught and
 * logged.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Maintenance;

/// <summary>
/// Handler for creating maintenance log entries for rolling stock
/// </summary>
public class CreateMaintenanceLogCommandHandler : ICommandHandler<CreateMaintenanceLogCommand, Result<MaintenanceLogDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly IValidator<CreateMaintenanceLogCommand> _validator;
    private readonly ILogger<CreateMaintenanceLogCommandHandler> _logger;

    public CreateMaintenanceLogCommandHandler(
        IApplicationDbContext context,
        IValidator<CreateMaintenanceLogCommand> validator,
        ILogger<CreateMaintenanceLogCommandHandler> logger)
    {
        _context = context;
        _validator = validator;
        _logger = logger;
    }

    public async Task<Result<MaintenanceLogDto>> HandleAsync(CreateMaintenanceLogCommand command, CancellationToken cancellationToken)
    {
        // Everything below sits inside the try, so a missing tenant, a database error or a
        // cancelled token all end in the generic failure at the bottom instead of reaching the
        // caller.
        try
        {
            // Validate command
            var validationResult = await _validator.ValidateAsync(command, cancellationToken);
            if (!validationResult.IsValid)
            {
                // Errors are grouped by property name so each property maps to all of its
                // messages; for example two rules failing on Cost and one on Date give { Cost:
                // [m1, m2], Date: [m3] }.
                var errors = validationResult.Errors.GroupBy(x => x.PropertyName)
                    .ToDictionary(g => g.Key, g => g.Select(x => x.ErrorMessage).ToArray());
                return Result<MaintenanceLogDto>.ValidationFailure(errors);
            }

            // Get organization ID from current tenant context
            var organizationId = _context.CurrentTenantId 
                ?? throw new InvalidOperationException("No organization context available");

            // Verify rolling stock exists and belongs to the organization
            var rollingStock = await _context.RollingStocks
                .FirstOrDefaultAsync(rs => rs.Id == command.RollingStockId && rs.OrganizationId == organizationId, cancellationToken);

            // A missing id and an id owned by another organization give the same message, so the
            // caller cannot tell the two cases apart.
            if (rollingStock == null)
            {
                return Result<MaintenanceLogDto>.Failure("Rolling stock not found or access denied");
            }

            // Verify performer exists if specified
            if (command.PerformedById.HasValue)
            {
                // The performer counts only if the user has a membership in this same
                // organization. When PerformedById is null this check is skipped.
                var performerExists = await _context.Users
                    .FirstOrDefaultAsync(u => u.Id == command.PerformedById.Value && 
                                            u.Memberships.Any(om => om.OrganizationId == organizationId), cancellationToken);
                if (performerExists == null)
                {
                    return Result<MaintenanceLogDto>.Failure("Specified performer not found or access denied");
                }
            }

            var maintenanceType = command.Type;

            // Create maintenance record
            var record = MaintenanceRecord.Create(
                organizationId,
                command.RollingStockId,
                maintenanceType,
                command.Description);

            // Complete the maintenance with cost and notes
            record.Complete(
                command.Cost,
                command.Notes,
                performedBy: command.PerformedById);

            // Set additional fields after creation  
            typeof(MaintenanceRecord).GetProperty("CompletedDate")!.SetValue(record, command.Date);
            
            // Time spent and operating hours are optional; each setter runs only when the command
            // carries a value, so an absent value leaves the record as the factory made it.
            if (command.TimeSpentMinutes.HasValue)
            {
                record.SetTimeSpent(command.TimeSpentMinutes);
            }

            if (command.OperatingHours.HasValue)
            {
                record.SetOperatingHours(command.OperatingHours.Value);
            }

            // Nothing is stored until SaveChangesAsync; the DTO is built afterwards from the saved
            // record, with the name taken from the rolling stock loaded earlier.
            _context.MaintenanceRecords.Add(record);
            await _context.SaveChangesAsync(cancellationToken);

            // Map to DTO
            var maintenanceLogDto = new MaintenanceLogDto
            {
                Id = record.Id,
                RollingStockId = record.InventoryItemId,
                RollingStockName = rollingStock.Name,
                Date = record.CompletedDate ?? command.Date,
                Description = record.Description,
                PerformedBy = record.PerformedBy?.ToString(),
                Cost = record.ActualCost,
                Notes = record.TechnicianNotes,
                CreatedAt = record.CreatedAt,
                Type = record.MaintenanceType,
                TimeSpentMinutes = record.TimeSpentMinutes,
                OperatingHours = record.OperatingHours,
                Attachments = new List<string>(),
                Documents = new List<MaintenanceDocumentDto>()
            };

            _logger.LogInformation("Created maintenance record {MaintenanceRecordId} for rolling stock {RollingStockId} in organization {OrganizationId}",
                record.Id, command.RollingStockId, organizationId);

            return Result<MaintenanceLogDto>.Success(maintenanceLogDto);
        }
        catch (Exception ex)
        {
            // The exception detail goes only to the log; the caller gets a fixed message.
            _logger.LogError(ex, "Error creating maintenance record for rolling stock {RollingStockId}", command.RollingStockId);
            return Result<MaintenanceLogDto>.Failure("An error occurred while creating the maintenance record");
        }
    }
}
