/*
 * Applies an edit to an existing maintenance record of the caller's organization and returns it as
 * a MaintenanceLogDto. HandleAsync validates the command, takes the tenant from the database
 * context, and loads the record scoped to that tenant. It then checks the optional performer's
 * membership and pushes the new values through the record's update methods before one
 * SaveChangesAsync. Every failure path, including thrown exceptions, comes back as a Result.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Maintenance;

/// <summary>
/// Handler for UpdateMaintenanceLogCommand
/// </summary>
public class UpdateMaintenanceLogCommandHandler : ICommandHandler<UpdateMaintenanceLogCommand, Result<MaintenanceLogDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly IValidator<UpdateMaintenanceLogCommand> _validator;
    private readonly ILogger<UpdateMaintenanceLogCommandHandler> _logger;

    public UpdateMaintenanceLogCommandHandler(
        IApplicationDbContext context,
        IValidator<UpdateMaintenanceLogCommand> validator,
        ILogger<UpdateMaintenanceLogCommandHandler> logger)
    {
        _context = context;
        _validator = validator;
        _logger = logger;
    }

    public async Task<Result<MaintenanceLogDto>> HandleAsync(UpdateMaintenanceLogCommand command, CancellationToken cancellationToken)
    {
        try
        {
            // Validate command
            var validationResult = await _validator.ValidateAsync(command, cancellationToken);
            if (!validationResult.IsValid)
            {
                // Errors are grouped by property so each field maps to all of its messages. For
                // example, two failed rules on Description give one key "Description" with two
                // strings.
                return Result<MaintenanceLogDto>.ValidationFailure(
                    validationResult.Errors
                        .GroupBy(x => x.PropertyName)
                        .ToDictionary(
                            g => g.Key,
                            g => g.Select(x => x.ErrorMessage).ToArray()));
            }

            // Get current tenant ID
            if (_context.CurrentTenantId is not Guid organizationId)
            {
                // This is thrown inside the try block, so the catch below logs it and the caller
                // receives the generic failure message, not this text.
                throw new InvalidOperationException("No organization context available");
            }

            // Find the maintenance record to update with tenant isolation
            var maintenanceRecord = await _context.MaintenanceRecords
                .Include(mr => mr.InventoryItem)
                .Where(mr => mr.Id == command.Id && mr.OrganizationId == organizationId)
                .FirstOrDefaultAsync(cancellationToken);

            if (maintenanceRecord == null)
            {
                // Because the query filters on both Id and OrganizationId, a record owned by
                // another organization is reported exactly like a missing one.
                return Result<MaintenanceLogDto>.Failure("Maintenance record not found or access denied");
            }

            // Validate PerformedBy exists if provided (must be within current organization)
            if (command.PerformedById.HasValue)
            {
                // The performer must hold a membership in the current organization before the ID is
                // written to the record.
                var performedByExists = await _context.Users
                    .Where(u => u.Id == command.PerformedById.Value &&
                               u.Memberships.Any(om => om.OrganizationId == organizationId))
                    .FirstOrDefaultAsync(cancellationToken);

                // A user who exists but has no membership in this organization also lands here,
                // and the call returns before anything is saved.
                if (performedByExists == null)
                {
                    return Result<MaintenanceLogDto>.Failure("Specified performer not found or access denied");
                }

                // PerformedBy is assigned by reflection. Because of the null-forgiving operator, a
                // missing property would throw, and the catch block would turn that into the
                // generic failure.
                typeof(MaintenanceRecord).GetProperty("PerformedBy")!.SetValue(maintenanceRecord, command.PerformedById.Value);
            }

            // Update maintenance record (only mutable fields; OrganizationId tenant isolation is preserved by loading with it above)
            maintenanceRecord.UpdateDetails(command.Type, command.Description, maintenanceRecord.ScheduledDate, maintenanceRecord.EstimatedCost);
            // ScheduledDate and EstimatedCost are passed back in from the loaded record here and
            // on the line above. Only the type, description and actual cost come from the command.
            maintenanceRecord.UpdateCosts(maintenanceRecord.EstimatedCost, command.Cost);
            // Notes are passed on even when null or empty. Time spent and operating hours are
            // written only when the command supplies them; otherwise they keep their stored
            // values.
            maintenanceRecord.UpdateTechnicianNotes(command.Notes);
            if (command.TimeSpentMinutes.HasValue)
                maintenanceRecord.SetTimeSpent(command.TimeSpentMinutes);
            if (command.OperatingHours.HasValue)
                maintenanceRecord.SetOperatingHours(command.OperatingHours.Value);
            // Set the completed date to the maintenance date
            typeof(MaintenanceRecord).GetProperty("CompletedDate")!.SetValue(maintenanceRecord, command.Date);
            // This single call persists every change, including the reflected CompletedDate and
            // PerformedBy.
            await _context.SaveChangesAsync(cancellationToken);

            // Map to DTO
            var result = new MaintenanceLogDto
            {
                Id = maintenanceRecord.Id,
                RollingStockId = maintenanceRecord.InventoryItemId,
                RollingStockName = maintenanceRecord.InventoryItem?.Name,
                Date = maintenanceRecord.CompletedDate ?? command.Date,
                Description = maintenanceRecord.Description,
                PerformedBy = maintenanceRecord.PerformedBy?.ToString(),
                Cost = maintenanceRecord.ActualCost,
                Notes = maintenanceRecord.TechnicianNotes,
                CreatedAt = maintenanceRecord.CreatedAt,
                Type = maintenanceRecord.MaintenanceType,
                TimeSpentMinutes = maintenanceRecord.TimeSpentMinutes,
                OperatingHours = maintenanceRecord.OperatingHours,
                Attachments = new List<string>(),
                Documents = new List<MaintenanceDocumentDto>()
            };

            // The DTO above uses command.Date if CompletedDate is still null. It returns empty
            // attachment and document lists instead of loading them.
            _logger.LogInformation("Updated maintenance record {MaintenanceRecordId} for rolling stock {RollingStockId} in organization {OrganizationId}",
                maintenanceRecord.Id, maintenanceRecord.InventoryItemId, organizationId);

            return Result<MaintenanceLogDto>.Success(result);
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation through the token, is logged with the record
            // ID and converted to a failure result.
            _logger.LogError(ex, "Error updating maintenance record {MaintenanceRecordId}", command.Id);
            return Result<MaintenanceLogDto>.Failure("An error occurred while updating the maintenance record");
        }
    }
}
