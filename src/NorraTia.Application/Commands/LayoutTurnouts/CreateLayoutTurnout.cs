/*
 * Adds a turnout to a layout for the current tenant and reports the outcome as a result object
 * instead of throwing. The handler checks for a tenant and a non-blank name, then builds the
 * entity with its type and center point. Rotation, DCC and block settings are applied afterwards
 * through separate entity calls, each only when the command supplies it. The turnout is then added
 * to the context and saved in one call.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.LayoutTurnouts;

public class CreateLayoutTurnoutCommand : ICommand<CreateLayoutTurnoutResult>
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string TurnoutType { get; set; } = "RH";
    public decimal CenterX { get; set; }
    public decimal CenterY { get; set; }
    /// <summary>
    /// Zero means "not supplied": the handler skips the rotation step for it.
    /// </summary>
    public decimal Rotation { get; set; }
    public int? DccAddress { get; set; }
    /// <summary>
    /// Read only when DccAddress has a value; otherwise it is ignored.
    /// </summary>
    public string? DccSystem { get; set; }
    public Guid? BlockId { get; set; }
}

public class CreateLayoutTurnoutResult
{
    public bool Success { get; set; }
    public Guid Id { get; set; }
    /// <summary>
    /// Set only on success, so failed results leave it null despite the non-nullable type.
    /// </summary>
    public string Name { get; set; } = null!;
    public string? ErrorMessage { get; set; }
}

public class CreateLayoutTurnoutCommandHandler : ICommandHandler<CreateLayoutTurnoutCommand, CreateLayoutTurnoutResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<CreateLayoutTurnoutCommandHandler> _logger;

    public CreateLayoutTurnoutCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<CreateLayoutTurnoutCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<CreateLayoutTurnoutResult> HandleAsync(
        CreateLayoutTurnoutCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The tenant comes from the tenant service, not from the command.
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new CreateLayoutTurnoutResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // A blank or whitespace-only name such as "  " is rejected before anything is logged
            // or built.
            if (string.IsNullOrWhiteSpace(command.Name))
            {
                return new CreateLayoutTurnoutResult
                {
                    Success = false,
                    ErrorMessage = "Turnout name is required"
                };
            }

            _logger.LogInformation(
                "Creating layout turnout '{TurnoutName}' for layout {LayoutId}",
                command.Name, command.LayoutId);

            var turnout = LayoutTurnout.Create(
                command.LayoutId,
                tenantId.Value,
                command.Name,
                command.TurnoutType,
                command.CenterX,
                command.CenterY);

            // With Rotation 90, UpdatePosition gets the same center and 90; with 0 it is not
            // called.
            if (command.Rotation != 0m)
            {
                turnout.UpdatePosition(command.CenterX, command.CenterY, command.Rotation);
            }

            if (command.DccAddress.HasValue)
            {
                turnout.ConfigureDcc(command.DccAddress.Value, command.DccSystem);
            }

            if (command.BlockId.HasValue)
            {
                // Update takes name and type as well, so the command's values are passed again
                // alongside the block.
                turnout.Update(command.Name, command.TurnoutType, command.BlockId);
            }

            await _context.LayoutTurnouts.AddAsync(turnout, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Successfully created layout turnout {TurnoutId} '{TurnoutName}'",
                turnout.Id, turnout.Name);

            return new CreateLayoutTurnoutResult
            {
                Success = true,
                Id = turnout.Id,
                Name = turnout.Name
            };
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation or a failed save, is logged and turned into a
            // failed result carrying its message.
            _logger.LogError(ex,
                "Error creating layout turnout for layout {LayoutId}",
                command.LayoutId);

            return new CreateLayoutTurnoutResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
