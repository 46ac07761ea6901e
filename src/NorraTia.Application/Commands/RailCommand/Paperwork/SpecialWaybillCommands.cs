/*
 * Handles special waybills tied to a car card: create, update, complete and soft-delete, each with
 * its own handler returning SpecialWaybillCommandResult. All four handlers read the caller's
 * tenant id first and return a failure before any database work if it is missing. Create builds a
 * waybill through SpecialWaybill.Create with that id. The other three load an existing waybill
 * restricted to the organization and not soft-deleted, change it, and save once. Completing goes
 * through the entity's Complete method, while deleting only stamps DeletedAt, after which update
 * and complete no longer find the waybill.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand.Paperwork;

/// <summary>
/// The result shape is the same for every handler here. Id is Guid.Empty whenever Success is false.
/// </summary>
public class SpecialWaybillCommandResult
{
    public bool Success { get; set; }
    public Guid Id { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// CarCardId ties the waybill to a car card. Origin, destination and commodity may be left null and
/// are passed on as null.
/// </summary>
public class CreateSpecialWaybillCommand : ICommand<SpecialWaybillCommandResult>
{
    public Guid CarCardId { get; set; }
    public Guid? OriginIndustryId { get; set; }
    public Guid? DestinationIndustryId { get; set; }
    public string? Commodity { get; set; }
    public string Reason { get; set; } = null!;
}

public class CreateSpecialWaybillCommandHandler : ICommandHandler<CreateSpecialWaybillCommand, SpecialWaybillCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<CreateSpecialWaybillCommandHandler> _logger;

    public CreateSpecialWaybillCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<CreateSpecialWaybillCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<SpecialWaybillCommandResult> HandleAsync(CreateSpecialWaybillCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new SpecialWaybillCommandResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            // The arguments differ in order from the command: Reason comes right after CarCardId,
            // ahead of the three optional values. CarCardId is not looked up in this handler
            // before the entity is created.
            var waybill = SpecialWaybill.Create(
                tenantId.Value,
                command.CarCardId,
                command.Reason,
                command.OriginIndustryId,
                command.DestinationIndustryId,
                command.Commodity);

            // Nothing is written until the save. If the save throws, the catch below reports the
            // failure and no success is logged.
            _context.SpecialWaybills.Add(waybill);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Created SpecialWaybill {Id} on CarCard {CarCardId}", waybill.Id, command.CarCardId);

            return new SpecialWaybillCommandResult { Success = true, Id = waybill.Id };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating SpecialWaybill on CarCard {CarCardId}", command.CarCardId);
            return new SpecialWaybillCommandResult { Success = false, ErrorMessage = ex.Message };
        }
    }
}

/// <summary>
/// There is no CarCardId, so an update never moves a waybill to another car card. All four
/// remaining fields are passed to Update, nulls included, so a caller that wants to keep a value
/// must send it again.
/// </summary>
public class UpdateSpecialWaybillCommand : ICommand<SpecialWaybillCommandResult>
{
    public Guid Id { get; set; }
    public Guid? OriginIndustryId { get; set; }
    public Guid? DestinationIndustryId { get; set; }
    public string? Commodity { get; set; }
    public string Reason { get; set; } = null!;
}

public class UpdateSpecialWaybillCommandHandler : ICommandHandler<UpdateSpecialWaybillCommand, SpecialWaybillCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<UpdateSpecialWaybillCommandHandler> _logger;

    public UpdateSpecialWaybillCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<UpdateSpecialWaybillCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<SpecialWaybillCommandResult> HandleAsync(UpdateSpecialWaybillCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new SpecialWaybillCommandResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            // Scoping the lookup by organization and DeletedAt means a waybill from another tenant
            // or one already deleted gives "Special waybill not found", never an update.
            var waybill = await _context.SpecialWaybills
                .FirstOrDefaultAsync(w => w.Id == command.Id && w.OrganizationId == tenantId.Value && w.DeletedAt == null, cancellationToken);

            if (waybill == null)
            {
                return new SpecialWaybillCommandResult { Success = false, ErrorMessage = "Special waybill not found" };
            }

            // The change is made on the tracked entity and persisted by the save that follows. If
            // Update throws, the catch returns a failure and nothing is saved.
            waybill.Update(command.OriginIndustryId, command.DestinationIndustryId, command.Commodity, command.Reason);
            await _context.SaveChangesAsync(cancellationToken);

            return new SpecialWaybillCommandResult { Success = true, Id = waybill.Id };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating SpecialWaybill {Id}", command.Id);
            return new SpecialWaybillCommandResult { Success = false, ErrorMessage = ex.Message };
        }
    }
}

/// <summary>
/// Mark a special waybill as complete.
/// </summary>
public class CompleteSpecialWaybillCommand : ICommand<SpecialWaybillCommandResult>
{
    public Guid Id { get; set; }
}

/// <summary>
/// This handler uses the same lookup as update. The state change is inside waybill.Complete; this
/// class only loads the waybill, calls it and saves.
/// </summary>
public class CompleteSpecialWaybillCommandHandler : ICommandHandler<CompleteSpecialWaybillCommand, SpecialWaybillCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<CompleteSpecialWaybillCommandHandler> _logger;

    public CompleteSpecialWaybillCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<CompleteSpecialWaybillCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<SpecialWaybillCommandResult> HandleAsync(CompleteSpecialWaybillCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new SpecialWaybillCommandResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            var waybill = await _context.SpecialWaybills
                .FirstOrDefaultAsync(w => w.Id == command.Id && w.OrganizationId == tenantId.Value && w.DeletedAt == null, cancellationToken);

            if (waybill == null)
            {
                return new SpecialWaybillCommandResult { Success = false, ErrorMessage = "Special waybill not found" };
            }

            // If Complete throws, SaveChangesAsync is never reached. The catch logs the waybill id
            // and returns the exception message as the error.
            waybill.Complete();
            await _context.SaveChangesAsync(cancellationToken);

            return new SpecialWaybillCommandResult { Success = true, Id = waybill.Id };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error completing SpecialWaybill {Id}", command.Id);
            return new SpecialWaybillCommandResult { Success = false, ErrorMessage = ex.Message };
        }
    }
}

public class DeleteSpecialWaybillCommand : ICommand<SpecialWaybillCommandResult>
{
    public Guid Id { get; set; }
}

public class DeleteSpecialWaybillCommandHandler : ICommandHandler<DeleteSpecialWaybillCommand, SpecialWaybillCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<DeleteSpecialWaybillCommandHandler> _logger;

    public DeleteSpecialWaybillCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<DeleteSpecialWaybillCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<SpecialWaybillCommandResult> HandleAsync(DeleteSpecialWaybillCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new SpecialWaybillCommandResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            // Soft-deleted waybills are excluded, so deleting twice returns not found the second
            // time.
            var waybill = await _context.SpecialWaybills
                .FirstOrDefaultAsync(w => w.Id == command.Id && w.OrganizationId == tenantId.Value && w.DeletedAt == null, cancellationToken);

            if (waybill == null)
            {
                return new SpecialWaybillCommandResult { Success = false, ErrorMessage = "Special waybill not found" };
            }

            // This is a soft delete: the row remains and DeletedAt alone hides it from the lookups
            // in this file.
            waybill.DeletedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync(cancellationToken);

            return new SpecialWaybillCommandResult { Success = true, Id = waybill.Id };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting SpecialWaybill {Id}", command.Id);
            return new SpecialWaybillCommandResult { Success = false, ErrorMessage = ex.Message };
        }
    }
}
