/*
 * Sets whether a maintenance record requires certification and which certification code it needs,
 * then returns the record as a MaintenanceRecordDto. The validator demands a record Id and a code
 * whenever certification is required, and it caps any supplied code at 50 characters. The handler
 * resolves the tenant and loads the live record together with its InventoryItem. It passes the
 * flag and code to the entity's SetCertificationRequired with no certifier, saves, and maps the
 * record with its own private mapper.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Maintenance;

/// <summary>
/// Command to set certification requirements on a maintenance record.
/// </summary>
public class SetMaintenanceCertificationRequirementCommand : ICommand<Result<MaintenanceRecordDto>>
{
    public Guid RecordId { get; init; }
    public bool CertificationRequired { get; init; }
    public string? RequiredCertificationCode { get; init; }
}

/// <summary>
/// Validator for SetMaintenanceCertificationRequirementCommand.
/// </summary>
public class SetMaintenanceCertificationRequirementCommandValidator : AbstractValidator<SetMaintenanceCertificationRequirementCommand>
{
    public SetMaintenanceCertificationRequirementCommandValidator()
    {
        RuleFor(x => x.RecordId)
            .NotEmpty()
            .WithMessage("Record ID is required");

        // NotEmpty applies only when CertificationRequired is true. A command with Required=false
        // and a code such as "ABC" still passes, and that code is forwarded to the entity.
        RuleFor(x => x.RequiredCertificationCode)
            .NotEmpty().When(x => x.CertificationRequired)
            .WithMessage("Certification code is required when certification is required");

        // The length check is skipped for null or empty codes. A 51-character code fails with this
        // message, while a 50-character one passes.
        RuleFor(x => x.RequiredCertificationCode)
            .MaximumLength(50).When(x => !string.IsNullOrEmpty(x.RequiredCertificationCode))
            .WithMessage("Certification code must not exceed 50 characters");
    }
}

/// <summary>
/// Handler for SetMaintenanceCertificationRequirementCommand.
/// </summary>
public class SetMaintenanceCertificationRequirementCommandHandler : ICommandHandler<SetMaintenanceCertificationRequirementCommand, Result<MaintenanceRecordDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<SetMaintenanceCertificationRequirementCommandHandler> _logger;

    public SetMaintenanceCertificationRequirementCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<SetMaintenanceCertificationRequirementCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<Result<MaintenanceRecordDto>> HandleAsync(SetMaintenanceCertificationRequirementCommand command, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();

        if (organizationId == Guid.Empty)
        {
            return Result<MaintenanceRecordDto>.Failure("No organization context available");
        }

        // InventoryItem is included because MapToDto builds the item name from it and falls back
        // to "Unknown Item" when it is null.
        var record = await _context.MaintenanceRecords
            .Include(m => m.InventoryItem)
            .FirstOrDefaultAsync(m => m.Id == command.RecordId && m.OrganizationId == organizationId && m.DeletedAt == null, cancellationToken);

        if (record == null)
        {
            return Result<MaintenanceRecordDto>.Failure($"Maintenance record {command.RecordId} not found");
        }

        // No certifier is supplied here; only the flag and the code come from the command.
        record.SetCertificationRequired(
            command.CertificationRequired,
            certifiedById: null,
            certificationCode: command.RequiredCertificationCode);

        await _context.SaveChangesAsync(cancellationToken);

        var dto = MapToDto(record);

        _logger.LogInformation(
            "Set certification requirement on maintenance record {RecordId}: Required={Required}, Code={Code}",
            command.RecordId, command.CertificationRequired, command.RequiredCertificationCode);

        return Result<MaintenanceRecordDto>.Success(dto);
    }

    /// <summary>
    /// Builds the DTO from the saved entity, turning enum fields into their member names with
    /// ToString.
    /// </summary>
    private static MaintenanceRecordDto MapToDto(Domain.Entities.MaintenanceRecord record)
    {
        // PublicId takes the first eight characters of the Guid's default hyphenated string, which
        // is its first hex group: an Id beginning 1a2b3c4d-... gives "MAINT-1a2b3c4d". The item
        // name reads "ReportingMark RoadNumber - Name".
        return new MaintenanceRecordDto
        {
            Id = record.Id,
            PublicId = "MAINT-" + record.Id.ToString()[..8],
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
