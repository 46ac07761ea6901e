/*
 * Defines the unit-train result and commands: a create handler, an update handler, and a release
 * command that carries only an id. Create builds the entity through UnitTrain.Create with the
 * caller's tenant id, adds it and saves. Update loads a train by id limited to that organization
 * and not soft-deleted, passes every field to its Update, and saves. Both handlers check the
 * tenant first and turn any exception into a logged, failed result instead of throwing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand.Paperwork;

/// <summary>
/// Id holds the train's id only when Success is true; otherwise it is Guid.Empty.
/// </summary>
public class UnitTrainCommandResult
{
    public bool Success { get; set; }
    public Guid Id { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// CarCount has no default, so an unset value reaches UnitTrain.Create as 0. Origin and destination
/// are non-nullable Guids, so an unset one arrives as Guid.Empty rather than null.
/// </summary>
public class CreateUnitTrainCommand : ICommand<UnitTrainCommandResult>
{
    public Guid LayoutId { get; set; }
    public string Name { get; set; } = string.Empty;
    public Guid OriginIndustryId { get; set; }
    public Guid DestinationIndustryId { get; set; }
    public int CarCount { get; set; }
    public string? Commodity { get; set; }
}

public class CreateUnitTrainCommandHandler : ICommandHandler<CreateUnitTrainCommand, UnitTrainCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<CreateUnitTrainCommandHandler> _logger;

    public CreateUnitTrainCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<CreateUnitTrainCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<UnitTrainCommandResult> HandleAsync(CreateUnitTrainCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new UnitTrainCommandResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            // The arguments follow the command's field order, with the tenant id first as the
            // owner. No industry or layout id is looked up in this handler.
            var unitTrain = UnitTrain.Create(
                tenantId.Value,
                command.LayoutId,
                command.Name,
                command.OriginIndustryId,
                command.DestinationIndustryId,
                command.CarCount,
                command.Commodity);

            // The train is written only by SaveChangesAsync; the id that is logged and returned is
            // read from the entity after that save.
            _context.UnitTrains.Add(unitTrain);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Created UnitTrain {Id} '{Name}' on layout {LayoutId}",
                unitTrain.Id, command.Name, command.LayoutId);

            return new UnitTrainCommandResult { Success = true, Id = unitTrain.Id };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating UnitTrain on layout {LayoutId}", command.LayoutId);
            return new UnitTrainCommandResult { Success = false, ErrorMessage = ex.Message };
        }
    }
}

/// <summary>
/// The update command has no LayoutId, so the train stays on its layout. Every other create field
/// goes to Update, so a field left unset arrives at its default: empty name, Guid.Empty or 0.
/// </summary>
public class UpdateUnitTrainCommand : ICommand<UnitTrainCommandResult>
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public Guid OriginIndustryId { get; set; }
    public Guid DestinationIndustryId { get; set; }
    public int CarCount { get; set; }
    public string? Commodity { get; set; }
}

public class UpdateUnitTrainCommandHandler : ICommandHandler<UpdateUnitTrainCommand, UnitTrainCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<UpdateUnitTrainCommandHandler> _logger;

    public UpdateUnitTrainCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<UpdateUnitTrainCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<UnitTrainCommandResult> HandleAsync(UpdateUnitTrainCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new UnitTrainCommandResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            // A train from another organization or one with DeletedAt set gives "Unit train not
            // found".
            var unitTrain = await _context.UnitTrains
                .FirstOrDefaultAsync(u => u.Id == command.Id && u.OrganizationId == tenantId.Value && u.DeletedAt == null, cancellationToken);

            if (unitTrain == null)
            {
                return new UnitTrainCommandResult { Success = false, ErrorMessage = "Unit train not found" };
            }

            // The tracked entity is changed in place, and the following save persists it. An
            // exception from Update skips the save and becomes a failed result.
            unitTrain.Update(command.Name, command.OriginIndustryId, command.DestinationIndustryId,
                command.CarCount, command.Commodity);
            await _context.SaveChangesAsync(cancellationToken);

            return new UnitTrainCommandResult { Success = true, Id = unitTrain.Id };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating UnitTrain {Id}", command.Id);
            return new UnitTrainCommandResult { Success = false, ErrorMessage = ex.Message };
        }
    }
}

/// <summary>
/// This command identifies the unit train to release by id only and shares UnitTrainCommandResult
/// with create and update.
/// </summary>
public class ReleaseUnitTrainCommand : ICommand<UnitTrainCommandResult>
{
    public Guid Id { get; set; }
}
