/*
 * Creates a train on a layout for the current tenant and reports the outcome as a result object
 * instead of throwing. The handler reads the tenant, loads a non-deleted layout owned by it,
 * checks the name, builds the entity with Train.Create, then applies any optional details, DCC
 * system and physical values before one add and save. Any exception is logged and turned into a
 * generic failure result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Trains;

/// <summary>
/// Command to create a new train on a layout.
/// </summary>
public class CreateTrainCommand : ICommand<CreateTrainResult>
{
    /// <summary>
    /// Must match a non-deleted layout of the current tenant, or the handler fails with "Layout not
    /// found or access denied".
    /// </summary>
    public Guid LayoutId { get; set; }
    /// <summary>
    /// Defaults to empty, so an unset name fails the blank-name check, as does a whitespace-only
    /// name.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? TrainType { get; set; }
    public int? DccAddress { get; set; }
    /// <summary>
    /// Stored on the train as the enum member's name through ToString.
    /// </summary>
    public DccSystem? DccSystem { get; set; }
    public decimal? Length { get; set; }
    public int? MaxSpeed { get; set; }
    public decimal? BrakeCompensation { get; set; }
}

/// <summary>
/// Result of the create train operation.
/// </summary>
public class CreateTrainResult
{
    /// <summary>
    /// On any failure only ErrorMessage is set, so Id stays Guid.Empty and Name stays null.
    /// </summary>
    public bool Success { get; set; }
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for CreateTrainCommand.
/// </summary>
public class CreateTrainCommandHandler : ICommandHandler<CreateTrainCommand, CreateTrainResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<CreateTrainCommandHandler> _logger;

    public CreateTrainCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<CreateTrainCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<CreateTrainResult> HandleAsync(CreateTrainCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;

            // A null tenant means no organization context, and every later query is scoped to it.
            if (tenantId == null)
            {
                return new CreateTrainResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Verify the layout exists and belongs to the tenant
            var layout = await _context.Layouts
                .Where(l => l.Id == command.LayoutId && l.OrganizationId == tenantId.Value && l.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            // A missing layout and another tenant's layout give the same message, so the caller
            // cannot tell them apart.
            if (layout == null)
            {
                return new CreateTrainResult
                {
                    Success = false,
                    ErrorMessage = "Layout not found or access denied"
                };
            }

            // This is logged before the name check, so a blank-name request still leaves a
            // creation log line.
            _logger.LogInformation(
                "Creating train '{TrainName}' on layout {LayoutId} for organization {OrganizationId}",
                command.Name, command.LayoutId, tenantId.Value);

            if (string.IsNullOrWhiteSpace(command.Name))
            {
                return new CreateTrainResult
                {
                    Success = false,
                    ErrorMessage = "Train name is required"
                };
            }

            // Only the DCC address goes into Create; the other optional values are applied in the
            // steps below.
            var train = Train.Create(
                command.LayoutId,
                tenantId.Value,
                command.Name,
                command.DccAddress);

            // Details, DCC system and physical details are applied only when one of their values
            // is given.
            if (command.Description != null || command.TrainType != null)
            {
                // The train's own name, symbol, address, era and notes are passed back so they
                // stay as they are; if only one of Description or TrainType is given, the other
                // goes in as null.
                train.UpdateDetails(train.Name, train.Symbol, train.DccAddress,
                    command.Description, command.TrainType, train.Era, train.Notes);
            }

            if (command.DccSystem.HasValue)
            {
                // The current operation mode is passed back so that only the DCC system changes.
                train.UpdateControl(command.DccSystem.Value.ToString(), train.OperationMode);
            }

            if (command.Length.HasValue || command.MaxSpeed.HasValue || command.BrakeCompensation.HasValue)
            {
                // All three values go in together, so any that were not given are passed as null.
                train.UpdatePhysicalCharacteristics(
                    command.Length,
                    command.MaxSpeed,
                    command.BrakeCompensation);
            }

            // Adding happens only after all updates, so the single SaveChanges writes the finished
            // train.
            await _context.Trains.AddAsync(train, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Successfully created train {TrainId} '{TrainName}' on layout {LayoutId}",
                train.Id, train.Name, command.LayoutId);

            return new CreateTrainResult
            {
                Success = true,
                Id = train.Id,
                Name = train.Name
            };
        }
        catch (Exception ex)
        {
            // Cancellation lands here too, since OperationCanceledException is an Exception, and
            // it comes back as this same generic failure.
            _logger.LogError(ex, "Error creating train on layout {LayoutId}", command.LayoutId);
            return new CreateTrainResult
            {
                Success = false,
                ErrorMessage = "An error occurred while creating the train"
            };
        }
    }
}
