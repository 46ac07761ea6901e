/*
 * Releases a unit train owned by the caller's organization by loading the row by id and
 * organization, skipping soft-deleted rows, calling the entity's Release method and saving. It
 * returns the same result shape as the delete handler, with not-found for missing or foreign rows.
 * Every exception, including one thrown by Release, is logged with the id and returned as a failed
 * result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand.Paperwork;

public class ReleaseUnitTrainCommandHandler : ICommandHandler<ReleaseUnitTrainCommand, UnitTrainCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly NorraTia.Application.Common.ITenantService _tenantService;
    private readonly ILogger<ReleaseUnitTrainCommandHandler> _logger;

    public ReleaseUnitTrainCommandHandler(IApplicationDbContext context, NorraTia.Application.Common.ITenantService tenantService, ILogger<ReleaseUnitTrainCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<UnitTrainCommandResult> HandleAsync(ReleaseUnitTrainCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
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

            // The save below persists whatever Release changes; if Release throws, the catch skips
            // the save and reports the exception message.
            unitTrain.Release();

            await _context.SaveChangesAsync(cancellationToken);

            return new UnitTrainCommandResult { Success = true, Id = unitTrain.Id };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error releasing UnitTrain {Id}", command.Id);
            return new UnitTrainCommandResult { Success = false, ErrorMessage = ex.Message };
        }
    }
}
