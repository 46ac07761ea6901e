/*
 * Soft-deletes a unit train owned by the caller's organization by stamping DeletedAt with the
 * current UTC time and saving. The lookup matches id, organization and not-yet-deleted state
 * together, so a row from another organization and one already deleted both get the same not-found
 * result. Any exception is logged with the requested id and turned into a failed result carrying
 * the exception message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand.Paperwork;

public class DeleteUnitTrainCommand : ICommand<UnitTrainCommandResult>
{
    public Guid Id { get; set; }
}

public class DeleteUnitTrainCommandHandler : ICommandHandler<DeleteUnitTrainCommand, UnitTrainCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly NorraTia.Application.Common.ITenantService _tenantService;
    private readonly ILogger<DeleteUnitTrainCommandHandler> _logger;

    public DeleteUnitTrainCommandHandler(IApplicationDbContext context, NorraTia.Application.Common.ITenantService tenantService, ILogger<DeleteUnitTrainCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<UnitTrainCommandResult> HandleAsync(DeleteUnitTrainCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            // Without a tenant there is no organization to scope the query, so the handler stops
            // before touching the database.
            if (!tenantId.HasValue)
            {
                return new UnitTrainCommandResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            var unitTrain = await _context.UnitTrains
                .FirstOrDefaultAsync(u => u.Id == command.Id && u.OrganizationId == tenantId.Value && u.DeletedAt == null, cancellationToken);

            if (unitTrain == null)
            {
                return new UnitTrainCommandResult { Success = false, ErrorMessage = "Unit train not found" };
            }

            // The row stays in the table; lookups that filter on DeletedAt == null, like the one
            // above, no longer find it, so a second delete of the same id reports not found.
            unitTrain.DeletedAt = DateTime.UtcNow;

            await _context.SaveChangesAsync(cancellationToken);

            return new UnitTrainCommandResult { Success = true, Id = unitTrain.Id };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting UnitTrain {Id}", command.Id);
            return new UnitTrainCommandResult { Success = false, ErrorMessage = ex.Message };
        }
    }
}
