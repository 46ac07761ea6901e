/*
 * Completes a maintenance record for the current tenant and returns it as a DTO, or returns a
 * failure Result without saving when a check fails. HandleAsync loads the record only within the
 * caller's organization, optionally replaces its parts list, and checks the performer's
 * certification when the record requires one. It then marks the record complete, saves, and
 * reloads it with its inventory item so MapToDto can build the display name.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Maintenance;

public class CompleteMaintenanceRecordCommandHandler : ICommandHandler<CompleteMaintenanceRecordCommand, Result<MaintenanceRecordDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<CompleteMaintenanceRecordCommandHandler> _logger;

    public CompleteMaintenanceRecordCommandHandler(
        IApplicationDbContext context, 
        ITenantService tenantService,
        ILogger<CompleteMaintenanceRecordCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<Result<MaintenanceRecordDto>> HandleAsync(CompleteMaintenanceRecordCommand command, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // An empty Guid counts as no tenant, so the handler stops before any database query.
        if (organizationId == Guid.Empty)
        {
            return Result<MaintenanceRecordDto>.Failure("No organization context available");
        }

        // Filtering on OrganizationId and DeletedAt means a record from another organization and a
        // soft-deleted record both return the same not-found failure.
        var record = await _context.MaintenanceRecords
            .FirstOrDefaultAsync(m => m.Id == command.RecordId && m.OrganizationId == organizationId && m.DeletedAt == null, cancellationToken);
            
        if (record == null)
        {
            return Result<MaintenanceRecordDto>.Failure($"Maintenance record {command.RecordId} not found");
        }

        // Update parts used if provided
        if (!string.IsNullOrEmpty(command.PartsUsed))
        {
            // Parts are set only for a non-empty string, so null or "" keeps the record's existing
            // parts.
            record.SetPartsUsed(command.PartsUsed);
        }

        // Compliance gate. If certification is required, verify the
        // performer holds the required cert before recording the work as done.
        if (record.CertificationRequired && !string.IsNullOrEmpty(record.RequiredCertificationCode))
        {
            // A performer in the command takes precedence over the one already stored on the
            // record.
            var performerId = command.PerformedBy ?? record.PerformedBy;
            if (!performerId.HasValue)
            {
                return Result<MaintenanceRecordDto>.Failure(
                    "A performer must be specified to complete certification-required maintenance");
            }

            // The sort picks the performer's best matching certification: active ones first, then
            // those with no expiry, then the latest expiry. If even this one fails the checks
            // below, no matching certification for this user passes them.
            var currentCert = await _context.OperatorCertifications
                .AsNoTracking()
                .OrderByDescending(c => c.IsActive)
                .ThenByDescending(c => c.ExpiresAt == null)
                .ThenByDescending(c => c.ExpiresAt)
                .FirstOrDefaultAsync(
                    c => c.UserId == performerId.Value
                      && c.CertificationType == record.RequiredCertificationCode,
                    cancellationToken);

            if (currentCert is null)
            {
                return Result<MaintenanceRecordDto>.Failure(
                    $"Performer does not hold required certification: {record.RequiredCertificationCode}");
            }
            // The expiry check runs before the active check, so an active but expired certificate
            // reports its expiry date. For example, an active certificate that has expired sorts
            // ahead of an inactive one with no expiry, and the expiry failure is returned.
            if (currentCert.ExpiresAt.HasValue && currentCert.ExpiresAt.Value < DateTime.UtcNow)
            {
                return Result<MaintenanceRecordDto>.Failure(
                    $"Performer's {record.RequiredCertificationCode} certification expired on {currentCert.ExpiresAt.Value:yyyy-MM-dd}");
            }
            // Because active certificates sort first, reaching this branch means the user has no
            // active certificate of this type.
            if (!currentCert.IsActive)
            {
                return Result<MaintenanceRecordDto>.Failure(
                    $"Performer's {record.RequiredCertificationCode} certification is inactive");
            }

            record.SetCertificationRequired(true, performerId, record.RequiredCertificationCode);
        }

        // Complete the maintenance record with performer reference
        record.Complete(command.ActualCost, command.TechnicianNotes, command.NextDueDate, command.PerformedBy);

        // Changes are saved before the reload so the read returns the completed state.
        await _context.SaveChangesAsync(cancellationToken);

        // The record is re-read untracked with InventoryItem included because MapToDto needs the
        // item's fields. FirstAsync throws instead of returning null if the row is not found.
        var updatedRecord = await _context.MaintenanceRecords
            .AsNoTracking()
            .Include(m => m.InventoryItem)
            .FirstAsync(m => m.Id == record.Id, cancellationToken);

        var dto = MapToDto(updatedRecord);

        _logger.LogInformation("Completed maintenance record {RecordId} in organization {OrganizationId}", command.RecordId, organizationId);

        return Result<MaintenanceRecordDto>.Success(dto);
    }

    /// <summary>
    /// PublicId takes the first eight characters of the Guid's default hyphenated form, which is
    /// the first hex group, for example "MAINT-1a2b3c4d". A missing item becomes "Unknown Item".
    /// </summary>
    private static MaintenanceRecordDto MapToDto(MaintenanceRecord record)
    {
        return new MaintenanceRecordDto
        {
            Id = record.Id,
            PublicId = $"MAINT-{record.Id.ToString().Substring(0, 8)}",
            OrganizationId = record.OrganizationId,
            InventoryItemId = record.InventoryItemId,
            InventoryItemName = record.InventoryItem != null
                ? $"{record.InventoryItem.ReportingMark} {record.InventoryItem.RoadNumber} - {record.InventoryItem.Name}"
                : "Unknown Item",
            MaintenanceType = record.MaintenanceType.ToString(),
            Description = record.Description,
            ScheduledDate = record.ScheduledDate,
            CompletedDate = record.CompletedDate,
            NextDueDate = record.NextDueDate,
            EstimatedCost = record.EstimatedCost,
            ActualCost = record.ActualCost,
            TechnicianNotes = record.TechnicianNotes,
            PartsUsed = record.PartsUsed,
            Status = record.Status.ToString(),
            PerformedBy = record.PerformedBy,
            CreatedAt = record.CreatedAt,
            UpdatedAt = record.UpdatedAt
        };
    }
}
