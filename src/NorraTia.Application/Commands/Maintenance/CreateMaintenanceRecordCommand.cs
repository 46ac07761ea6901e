/*
 * Creates a maintenance record for a rolling stock item in the current tenant's organization and
 * returns it as a DTO. The command carries the input, and the validator checks its shape: a
 * non-empty ID, a parseable type, a description length limit and a non-negative cost. The handler
 * then resolves the tenant, parses the type again and confirms the item exists, belongs to that
 * organization and is not soft-deleted. It saves the new entity and reloads it with its item to
 * build the DTO. Tenant, type and item problems come back as failed Results rather than
 * exceptions.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Maintenance;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Maintenance;

/// <summary>
/// Command to create a new maintenance record for equipment
/// </summary>
public class CreateMaintenanceRecordCommand : ICommand<Result<MaintenanceRecordDto>>
{
    /// <summary>
    /// The handler matches this against RollingStocks IDs, not against a separate inventory table.
    /// </summary>
    public Guid InventoryItemId { get; init; }
    public string MaintenanceType { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public DateTime? ScheduledDate { get; init; }
    public decimal? EstimatedCost { get; init; }
    public bool CertificationRequired { get; init; }
    /// <summary>
    /// Read only when CertificationRequired is true; otherwise the handler ignores it, even if it
    /// is set.
    /// </summary>
    public string? RequiredCertificationCode { get; init; }
}

/// <summary>
/// Validator for CreateMaintenanceRecordCommand
/// </summary>
public class CreateMaintenanceRecordCommandValidator : AbstractValidator<CreateMaintenanceRecordCommand>
{
    public CreateMaintenanceRecordCommandValidator()
    {
        // NotEmpty on a Guid rejects Guid.Empty.
        RuleFor(x => x.InventoryItemId)
            .NotEmpty()
            .WithMessage("Inventory item ID is required");

        RuleFor(x => x.MaintenanceType)
            .NotEmpty()
            .WithMessage("Maintenance type is required")
            .Must(BeValidMaintenanceType)
            .WithMessage("Invalid maintenance type");

        RuleFor(x => x.Description)
            .NotEmpty()
            .WithMessage("Description is required")
            .MaximumLength(1000)
            .WithMessage("Description must not exceed 1000 characters");

        // A null cost passes; when a value is given, zero is accepted but negatives are not.
        RuleFor(x => x.EstimatedCost)
            .GreaterThanOrEqualTo(0)
            .When(x => x.EstimatedCost.HasValue)
            .WithMessage("Estimated cost must be non-negative");
    }

    /// <summary>
    /// Parsing ignores case, so "inspection" and "INSPECTION" both pass. Enum.TryParse also accepts
    /// numeric strings such as "3", even when no member has that value.
    /// </summary>
    private static bool BeValidMaintenanceType(string type)
    {
        return Enum.TryParse<MaintenanceType>(type, true, out _);
    }
}

/// <summary>
/// Handler for CreateMaintenanceRecordCommand
/// </summary>
public class CreateMaintenanceRecordCommandHandler : ICommandHandler<CreateMaintenanceRecordCommand, Result<MaintenanceRecordDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<CreateMaintenanceRecordCommandHandler> _logger;

    public CreateMaintenanceRecordCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<CreateMaintenanceRecordCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    /// <summary>
    /// Steps run in a fixed order: tenant, type, item lookup, create, save, reload. Each early
    /// return happens before anything is added to the context, so a failed Result leaves the
    /// database untouched.
    /// </summary>
    public async Task<Result<MaintenanceRecordDto>> HandleAsync(
        CreateMaintenanceRecordCommand command,
        CancellationToken cancellationToken = default)
    {
        // An empty tenant ID means no organization context, which is reported as a failure rather
        // than thrown.
        var organizationId = _tenantService.GetCurrentTenantId();
        if (organizationId == Guid.Empty)
        {
            return Result<MaintenanceRecordDto>.Failure("No organization context available");
        }

        // Parse maintenance type
        if (!Enum.TryParse<MaintenanceType>(command.MaintenanceType, true, out var maintenanceType))
        {
            // The handler needs the enum value itself, so it parses again with the same
            // case-insensitive rules as the validator. This branch matters only when validation
            // has not run first.
            return Result<MaintenanceRecordDto>.Failure($"Invalid maintenance type: {command.MaintenanceType}");
        }

        // Verify rolling stock exists and belongs to organization
        var itemExists = await _context.RollingStocks
            .AnyAsync(i => i.Id == command.InventoryItemId
                && i.OrganizationId == organizationId
                && i.DeletedAt == null,
                cancellationToken);

        // A missing item, an item from another organization and a soft-deleted item all produce
        // this same not-found message.
        if (!itemExists)
        {
            return Result<MaintenanceRecordDto>.Failure($"Inventory item {command.InventoryItemId} not found");
        }

        // Create maintenance record
        var record = Domain.Entities.MaintenanceRecord.Create(
            organizationId,
            command.InventoryItemId,
            maintenanceType,
            command.Description,
            command.ScheduledDate,
            command.EstimatedCost);

        // Set certification requirements if specified
        if (command.CertificationRequired)
        {
            // The code may still be null here. It is passed through as given.
            record.SetCertificationRequired(
                true,
                certificationCode: command.RequiredCertificationCode);
        }

        _context.MaintenanceRecords.Add(record);
        // The save must finish before the reload below, or FirstAsync would not find the row and
        // would throw.
        await _context.SaveChangesAsync(cancellationToken);

        // Load the record with its inventory item for mapping
        var createdRecord = await _context.MaintenanceRecords
            .AsNoTracking()
            .Include(m => m.InventoryItem)
            .FirstAsync(m => m.Id == record.Id, cancellationToken);

        // The reload uses AsNoTracking and includes InventoryItem, so MapToDto can build the item
        // name from a separate, untracked instance.
        var dto = MapToDto(createdRecord);

        // Logging happens only after the save and mapping have succeeded.
        _logger.LogInformation(
            "Created maintenance record {RecordId} for item {ItemId} in organization {OrganizationId}",
            record.Id,
            command.InventoryItemId,
            organizationId);

        return Result<MaintenanceRecordDto>.Success(dto);
    }

    /// <summary>
    /// PublicId takes the first eight characters of the Guid's default string, so an ID starting
    /// "3f2a9c1e-..." gives "MAINT-3f2a9c1e". InventoryItemName joins mark, number and name: "ABC",
    /// "1234" and "Boxcar" give "ABC 1234 - Boxcar", and a null item gives "Unknown Item". Enum
    /// fields are turned into their member names with ToString.
    /// </summary>
    private static MaintenanceRecordDto MapToDto(Domain.Entities.MaintenanceRecord record)
    {
        return new MaintenanceRecordDto
        {
            Id = record.Id,
            PublicId = $"MAINT-{record.Id.ToString()[..8]}",
            OrganizationId = record.OrganizationId,
            InventoryItemId = record.InventoryItemId,
            InventoryItemName = record.InventoryItem is not null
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
