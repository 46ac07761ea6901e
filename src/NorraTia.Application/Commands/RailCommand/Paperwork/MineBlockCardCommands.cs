/*
 * Handles create, update and soft-delete of mine-block cards, each as a command class paired with
 * a handler, all returning MineBlockCardCommandResult. Every handler first reads the tenant id
 * from ITenantService and fails with a message if none is set. Create passes that id into
 * MineBlockCard.Create, so the new card belongs to the caller's organization. Update and delete
 * only load a card whose OrganizationId matches and whose DeletedAt is null. Each call writes
 * through one SaveChangesAsync, and any exception is logged and returned as a failed result
 * instead of propagating.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand.Paperwork;

/// <summary>
/// All three handlers share this result. Id is the card's id on success and stays Guid.Empty on
/// every failure path, so check Success before using Id.
/// </summary>
public class MineBlockCardCommandResult
{
    public bool Success { get; set; }
    public Guid Id { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// When a field is left unset, the defaults are one car and commodity COAL. LayoutId and
/// MineIndustryId are not looked up in this handler; they go straight to MineBlockCard.Create.
/// </summary>
public class CreateMineBlockCardCommand : ICommand<MineBlockCardCommandResult>
{
    public Guid LayoutId { get; set; }
    public string BlockIdentifier { get; set; } = string.Empty;
    public Guid MineIndustryId { get; set; }
    public int CarCount { get; set; } = 1;
    public string? CarType { get; set; }
    public string Commodity { get; set; } = "COAL";
}

public class CreateMineBlockCardCommandHandler : ICommandHandler<CreateMineBlockCardCommand, MineBlockCardCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<CreateMineBlockCardCommandHandler> _logger;

    public CreateMineBlockCardCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<CreateMineBlockCardCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<MineBlockCardCommandResult> HandleAsync(CreateMineBlockCardCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // With no tenant the handler returns before touching the context, so nothing is added
            // or saved.
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new MineBlockCardCommandResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            // The owner comes from the tenant service, never from the command. The argument order
            // is organization, layout, industry, block identifier, then count, type and commodity.
            var card = MineBlockCard.Create(
                tenantId.Value,
                command.LayoutId,
                command.MineIndustryId,
                command.BlockIdentifier,
                command.CarCount,
                command.CarType,
                command.Commodity);

            // Add only starts tracking the new card; the row is written by SaveChangesAsync, and
            // the Id that is logged and returned is read from the card after the save.
            _context.MineBlockCards.Add(card);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Created MineBlockCard {Id} '{Block}' on layout {LayoutId}",
                card.Id, command.BlockIdentifier, command.LayoutId);

            return new MineBlockCardCommandResult { Success = true, Id = card.Id };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating MineBlockCard on layout {LayoutId}", command.LayoutId);
            return new MineBlockCardCommandResult { Success = false, ErrorMessage = ex.Message };
        }
    }
}

/// <summary>
/// The update command has no LayoutId, so this handler never moves a card to another layout.
/// Commodity is nullable here, unlike on create, and a null is passed to Update as is.
/// </summary>
public class UpdateMineBlockCardCommand : ICommand<MineBlockCardCommandResult>
{
    public Guid Id { get; set; }
    public string BlockIdentifier { get; set; } = string.Empty;
    public Guid MineIndustryId { get; set; }
    public int CarCount { get; set; } = 1;
    public string? CarType { get; set; }
    public string? Commodity { get; set; }
}

public class UpdateMineBlockCardCommandHandler : ICommandHandler<UpdateMineBlockCardCommand, MineBlockCardCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<UpdateMineBlockCardCommandHandler> _logger;

    public UpdateMineBlockCardCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<UpdateMineBlockCardCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<MineBlockCardCommandResult> HandleAsync(UpdateMineBlockCardCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new MineBlockCardCommandResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            // An id from another organization and an id of a soft-deleted card both give the same
            // not-found result.
            var card = await _context.MineBlockCards
                .FirstOrDefaultAsync(m => m.Id == command.Id && m.OrganizationId == tenantId.Value && m.DeletedAt == null, cancellationToken);

            if (card == null)
            {
                return new MineBlockCardCommandResult { Success = false, ErrorMessage = "Mine-block card not found" };
            }

            // All five values go to the entity's Update as the command carries them. The change
            // reaches the database because the same tracked instance is saved on the next line.
            card.Update(command.MineIndustryId, command.BlockIdentifier, command.CarCount, command.CarType, command.Commodity);
            await _context.SaveChangesAsync(cancellationToken);

            return new MineBlockCardCommandResult { Success = true, Id = card.Id };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating MineBlockCard {Id}", command.Id);
            return new MineBlockCardCommandResult { Success = false, ErrorMessage = ex.Message };
        }
    }
}

public class DeleteMineBlockCardCommand : ICommand<MineBlockCardCommandResult>
{
    public Guid Id { get; set; }
}

public class DeleteMineBlockCardCommandHandler : ICommandHandler<DeleteMineBlockCardCommand, MineBlockCardCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<DeleteMineBlockCardCommandHandler> _logger;

    public DeleteMineBlockCardCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<DeleteMineBlockCardCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<MineBlockCardCommandResult> HandleAsync(DeleteMineBlockCardCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new MineBlockCardCommandResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            // The lookup skips rows whose DeletedAt is set, so repeating a delete for the same id
            // returns not found instead of stamping a new time.
            var card = await _context.MineBlockCards
                .FirstOrDefaultAsync(m => m.Id == command.Id && m.OrganizationId == tenantId.Value && m.DeletedAt == null, cancellationToken);

            if (card == null)
            {
                return new MineBlockCardCommandResult { Success = false, ErrorMessage = "Mine-block card not found" };
            }

            // This is a soft delete: the row is kept and only the timestamp marks it as gone for
            // the lookups in this file.
            card.DeletedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync(cancellationToken);

            return new MineBlockCardCommandResult { Success = true, Id = card.Id };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting MineBlockCard {Id}", command.Id);
            return new MineBlockCardCommandResult { Success = false, ErrorMessage = ex.Message };
        }
    }
}
