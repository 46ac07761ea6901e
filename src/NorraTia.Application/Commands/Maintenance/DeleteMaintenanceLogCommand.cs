/*
 * Soft-deletes one maintenance record for the current organization. The command carries only the
 * record Id, and the validator rejects an empty Id. The handler validates, loads the record scoped
 * by tenant, stamps its deletion and update times, and saves. Every outcome, including any
 * exception, comes back as a Result<bool> rather than being thrown, so callers only need to
 * inspect the result.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Entities;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace NorraTia.Application.Commands.Maintenance;

public class DeleteMaintenanceLogCommand : ICommand<Result<bool>>
{
    public Guid Id { get; set; }
}

public class DeleteMaintenanceLogCommandValidator : AbstractValidator<DeleteMaintenanceLogCommand>
{
    public DeleteMaintenanceLogCommandValidator()
    {
        RuleFor(x => x.Id)
            .NotEmpty()
            .WithMessage("Maintenance log ID is required");
    }
}

public class DeleteMaintenanceLogCommandHandler : ICommandHandler<DeleteMaintenanceLogCommand, Result<bool>>
{
    private readonly IApplicationDbContext _context;
    private readonly IValidator<DeleteMaintenanceLogCommand> _validator;
    private readonly ILogger<DeleteMaintenanceLogCommandHandler> _logger;

    public DeleteMaintenanceLogCommandHandler(
        IApplicationDbContext context,
        IValidator<DeleteMaintenanceLogCommand> validator,
        ILogger<DeleteMaintenanceLogCommandHandler> logger)
    {
        _context = context;
        _validator = validator;
        _logger = logger;
    }

    public async Task<Result<bool>> HandleAsync(DeleteMaintenanceLogCommand command, CancellationToken cancellationToken)
    {
        try
        {
            var validationResult = await _validator.ValidateAsync(command, cancellationToken);
            if (!validationResult.IsValid)
            {
                // Validation errors are grouped by property name into a dictionary of message
                // arrays. For an empty Id this yields one entry, "Id", holding the single message
                // from the validator.
                var errors = validationResult.Errors
                    .GroupBy(x => x.PropertyName)
                    .ToDictionary(g => g.Key, g => g.Select(x => x.ErrorMessage).ToArray());
                return Result<bool>.ValidationFailure(errors);
            }

            // A missing tenant throws here, but the catch below turns it into the generic error
            // result rather than letting it escape.
            var organizationId = _context.CurrentTenantId
                ?? throw new InvalidOperationException("No organization context available");

            // Matching on both Id and OrganizationId means a record belonging to another
            // organization is reported the same way as one that does not exist.
            var record = await _context.MaintenanceRecords
                .Where(mr => mr.Id == command.Id && mr.OrganizationId == organizationId)
                .FirstOrDefaultAsync(cancellationToken);

            if (record == null)
            {
                return Result<bool>.Failure("Maintenance record not found or access denied");
            }

            // The row is kept and only marked with DeletedAt; the change is not persisted until
            // SaveChangesAsync.
            record.DeletedAt = DateTime.UtcNow;
            record.UpdatedAt = DateTime.UtcNow;

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Deleted maintenance record {MaintenanceRecordId} for rolling stock {RollingStockId} in organization {OrganizationId}",
                record.Id, record.InventoryItemId, organizationId);

            return Result<bool>.Success(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting maintenance record {MaintenanceRecordId}", command.Id);
            return Result<bool>.Failure("An error occurred while deleting the maintenance record");
        }
    }
}
