/*
 * Manages locomotive cards for the current organization: creating them, editing their identity and
 * DCC details, assigning one to a train symbol, releasing it, and carrying a delete request. Each
 * handler follows the same path. It reads the tenant id and stops with a failure result if there
 * is none. Otherwise it creates the card via LocomotiveCard.Create, or loads a live card by id,
 * organization and DeletedAt == null, calls the entity method, then saves. Exceptions are logged
 * and turned into Success = false instead of propagating.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand.Paperwork;

/// <summary>
/// Outcome shared by these handlers; Id is Guid.Empty whenever Success is false, because no failure
/// path sets it.
/// </summary>
public class LocomotiveCardCommandResult
{
    public bool Success { get; set; }
    public Guid Id { get; set; }
    public string? ErrorMessage { get; set; }
}

public class CreateLocomotiveCardCommand : ICommand<LocomotiveCardCommandResult>
{
    public Guid LayoutId { get; set; }
    /// <summary>
    /// Initialised to an empty string so the property is non-null even when a caller leaves it out;
    /// it is forwarded to LocomotiveCard.Create as is.
    /// </summary>
    public string ReportingMarks { get; set; } = string.Empty;
    public string? RoadNumber { get; set; }
    public string? LocomotiveClass { get; set; }
    /// <summary>
    /// DccAddress and DccChannel are nullable so a card can be created without DCC data; null is
    /// passed to Create unchanged.
    /// </summary>
    public int? DccAddress { get; set; }
    public int? DccChannel { get; set; }
    public string? NormalAssignment { get; set; }
    public string? FunctionMap { get; set; }
    /// <summary>
    /// Optional link to a rolling-stock record; the handler passes it through without loading it.
    /// </summary>
    public Guid? RollingStockId { get; set; }
}

public class CreateLocomotiveCardCommandHandler : ICommandHandler<CreateLocomotiveCardCommand, LocomotiveCardCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<CreateLocomotiveCardCommandHandler> _logger;

    public CreateLocomotiveCardCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<CreateLocomotiveCardCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    /// <summary>
    /// Builds the card with the tenant's organization id, adds it, saves, and only then logs and
    /// returns the card's Id.
    /// </summary>
    public async Task<LocomotiveCardCommandResult> HandleAsync(CreateLocomotiveCardCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new LocomotiveCardCommandResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            var card = LocomotiveCard.Create(
                tenantId.Value,
                command.LayoutId,
                command.ReportingMarks,
                command.RoadNumber,
                command.LocomotiveClass,
                command.DccAddress,
                command.DccChannel,
                command.NormalAssignment,
                command.FunctionMap,
                command.RollingStockId);

            _context.LocomotiveCards.Add(card);
            await _context.SaveChangesAsync(cancellationToken);

            // Runs only after a successful save, so this information log never records a card that
            // failed to persist.
            _logger.LogInformation("Created LocomotiveCard {Id} '{Marks} {Road}' on layout {LayoutId}",
                card.Id, command.ReportingMarks, command.RoadNumber, command.LayoutId);
            return new LocomotiveCardCommandResult { Success = true, Id = card.Id };
        }
        catch (Exception ex)
        {
            // The log names the layout rather than a card id, because on this path the card may
            // never have been built.
            _logger.LogError(ex, "Error creating LocomotiveCard on layout {LayoutId}", command.LayoutId);
            return new LocomotiveCardCommandResult { Success = false, ErrorMessage = ex.Message };
        }
    }
}

/// <summary>
/// Full set of values for an existing card. Every field is handed to Update, so leaving RoadNumber
/// or DccAddress unset sends null rather than being skipped by the handler.
/// </summary>
public class UpdateLocomotiveCardCommand : ICommand<LocomotiveCardCommandResult>
{
    public Guid Id { get; set; }
    public string ReportingMarks { get; set; } = string.Empty;
    public string? RoadNumber { get; set; }
    public string? LocomotiveClass { get; set; }
    public int? DccAddress { get; set; }
    public int? DccChannel { get; set; }
    public string? NormalAssignment { get; set; }
    public string? FunctionMap { get; set; }
    public Guid? RollingStockId { get; set; }
}

public class UpdateLocomotiveCardCommandHandler : ICommandHandler<UpdateLocomotiveCardCommand, LocomotiveCardCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<UpdateLocomotiveCardCommandHandler> _logger;

    public UpdateLocomotiveCardCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<UpdateLocomotiveCardCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<LocomotiveCardCommandResult> HandleAsync(UpdateLocomotiveCardCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new LocomotiveCardCommandResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            // Restricting the lookup to the current organization and to DeletedAt == null means
            // cards of other organizations and soft-deleted cards are reported as "Locomotive card
            // not found".
            var card = await _context.LocomotiveCards
                .FirstOrDefaultAsync(l => l.Id == command.Id
                                          && l.OrganizationId == tenantId.Value
                                          && l.DeletedAt == null,
                    cancellationToken);

            if (card == null)
            {
                return new LocomotiveCardCommandResult { Success = false, ErrorMessage = "Locomotive card not found" };
            }

            // All eight values are forwarded in one call; the handler applies no field-level logic
            // of its own.
            card.Update(
                command.ReportingMarks,
                command.RoadNumber,
                command.LocomotiveClass,
                command.DccAddress,
                command.DccChannel,
                command.NormalAssignment,
                command.FunctionMap,
                command.RollingStockId);
            await _context.SaveChangesAsync(cancellationToken);

            return new LocomotiveCardCommandResult { Success = true, Id = card.Id };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating LocomotiveCard {Id}", command.Id);
            return new LocomotiveCardCommandResult { Success = false, ErrorMessage = ex.Message };
        }
    }
}

public class AssignLocomotiveCardToTrainCommand : ICommand<LocomotiveCardCommandResult>
{
    public Guid Id { get; set; }
    /// <summary>
    /// Defaults to an empty string and is passed to AssignToTrain unchanged.
    /// </summary>
    public string TrainSymbol { get; set; } = string.Empty;
}

public class AssignLocomotiveCardToTrainCommandHandler : ICommandHandler<AssignLocomotiveCardToTrainCommand, LocomotiveCardCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<AssignLocomotiveCardToTrainCommandHandler> _logger;

    public AssignLocomotiveCardToTrainCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<AssignLocomotiveCardToTrainCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<LocomotiveCardCommandResult> HandleAsync(AssignLocomotiveCardToTrainCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new LocomotiveCardCommandResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            var card = await _context.LocomotiveCards
                .FirstOrDefaultAsync(l => l.Id == command.Id
                                          && l.OrganizationId == tenantId.Value
                                          && l.DeletedAt == null,
                    cancellationToken);

            if (card == null)
            {
                return new LocomotiveCardCommandResult { Success = false, ErrorMessage = "Locomotive card not found" };
            }

            // The next SaveChangesAsync writes whatever AssignToTrain changes. If AssignToTrain
            // throws, the save is skipped and the exception message is returned.
            card.AssignToTrain(command.TrainSymbol);
            await _context.SaveChangesAsync(cancellationToken);

            return new LocomotiveCardCommandResult { Success = true, Id = card.Id };
        }
        catch (Exception ex)
        {
            // The failure is logged with the card id only; the train symbol is not included in
            // this log entry.
            _logger.LogError(ex, "Error assigning LocomotiveCard {Id} to train", command.Id);
            return new LocomotiveCardCommandResult { Success = false, ErrorMessage = ex.Message };
        }
    }
}

/// <summary>
/// Needs only the card id; the release itself is done by the entity's Release method.
/// </summary>
public class ReleaseLocomotiveCardCommand : ICommand<LocomotiveCardCommandResult>
{
    public Guid Id { get; set; }
}

public class ReleaseLocomotiveCardCommandHandler : ICommandHandler<ReleaseLocomotiveCardCommand, LocomotiveCardCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<ReleaseLocomotiveCardCommandHandler> _logger;

    public ReleaseLocomotiveCardCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<ReleaseLocomotiveCardCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<LocomotiveCardCommandResult> HandleAsync(ReleaseLocomotiveCardCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new LocomotiveCardCommandResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            var card = await _context.LocomotiveCards
                .FirstOrDefaultAsync(l => l.Id == command.Id
                                          && l.OrganizationId == tenantId.Value
                                          && l.DeletedAt == null,
                    cancellationToken);

            if (card == null)
            {
                return new LocomotiveCardCommandResult { Success = false, ErrorMessage = "Locomotive card not found" };
            }

            // Release acts on the tracked card and the following save persists the change; an
            // exception from either one ends in the catch block.
            card.Release();
            await _context.SaveChangesAsync(cancellationToken);

            return new LocomotiveCardCommandResult { Success = true, Id = card.Id };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error releasing LocomotiveCard {Id}", command.Id);
            return new LocomotiveCardCommandResult { Success = false, ErrorMessage = ex.Message };
        }
    }
}

/// <summary>
/// Identifies the card to delete by id alone; the type has no organization field.
/// </summary>
public class DeleteLocomotiveCardCommand : ICommand<LocomotiveCardCommandResult>
{
    public Guid Id { get; set; }
}
