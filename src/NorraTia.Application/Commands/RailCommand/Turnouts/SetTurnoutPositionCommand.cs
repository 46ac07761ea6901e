/*
 * Validates and handles a request to set a turnout to Normal or Reverse on a layout. The validator
 * rejects empty ids and any other position. The handler then resolves the tenant, finds the
 * turnout's graph node within that tenant, and checks that the node's layout matches the claimed
 * one. Only when all checks pass does it broadcast the position through the layout hub client and
 * log it; nothing is written to the database. Each failure comes back as an unsuccessful result
 * rather than an exception.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand.Turnouts;

/// <summary>
/// Request a turnout position change on a layout; the change is broadcast to the layout hub.
/// </summary>
public sealed class SetTurnoutPositionCommand : ICommand<SetTurnoutPositionResult>, IPhysicalAffectingCommand
{
    public Guid LayoutId { get; init; }
    public Guid NodeGuid { get; init; }
    public TurnoutPosition Position { get; init; }
    /// <summary>
    /// Reports the claimed LayoutId as the affected layout; the handler separately checks that the
    /// node really sits on this layout.
    /// </summary>
    public Guid? GetAffectedLayoutId() => LayoutId;
}

public sealed class SetTurnoutPositionResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid NodeGuid { get; set; }
    /// <summary>
    /// Filled only on success; failure results carry just the node id and the message.
    /// </summary>
    public TurnoutPosition? RequestedPosition { get; set; }
}

public sealed class SetTurnoutPositionCommandValidator : AbstractValidator<SetTurnoutPositionCommand>
{
    public SetTurnoutPositionCommandValidator()
    {
        RuleFor(x => x.LayoutId)
            .NotEmpty()
            .WithMessage("LayoutId is required (the runtime-authority gate fails closed without it).");
        RuleFor(x => x.NodeGuid)
            .NotEmpty()
            .WithMessage("NodeGuid is required — the turnout's LayoutGraphNode GUID (from SwitchboardCell.GraphNodeId).");
        RuleFor(x => x.Position)
            .Must(p => p == TurnoutPosition.Normal || p == TurnoutPosition.Reverse)
            .WithMessage("Position must be Normal or Reverse; Moving is a transient indication, not a command target.");
    }
}

public sealed class SetTurnoutPositionCommandHandler
    : ICommandHandler<SetTurnoutPositionCommand, SetTurnoutPositionResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILayoutHubClient _hubClient;
    private readonly ILogger<SetTurnoutPositionCommandHandler> _logger;

    public SetTurnoutPositionCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILayoutHubClient hubClient,
        ILogger<SetTurnoutPositionCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _hubClient = hubClient;
        _logger = logger;
    }

    // The query ignores the tenant query filter; the explicit
    // OrganizationId test is load-bearing.
    public async Task<SetTurnoutPositionResult> HandleAsync(
        SetTurnoutPositionCommand command,
        CancellationToken cancellationToken = default)
    {
        // A missing tenant becomes Guid.Empty and gets the same message as an unknown layout, so
        // the two cases look identical to the caller.
        var tenantId = _tenantService.CurrentTenantId ?? Guid.Empty;
        if (tenantId == Guid.Empty)
            return Fail(command, "Layout not found");

        // Repeats the validator's LayoutId rule inside the handler itself.
        if (command.LayoutId == Guid.Empty)
            return Fail(command, "LayoutId is required");

        // Casting to Guid? makes FirstOrDefaultAsync yield null rather than Guid.Empty when no
        // live node of this tenant has the id, so a missing node is told apart from a real layout
        // id.
        var expectedLayoutId = await _context.LayoutGraphNodes
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(n => n.Id == command.NodeGuid && n.OrganizationId == tenantId && n.DeletedAt == null)
            .Select(n => (Guid?)n.LayoutId)
            .FirstOrDefaultAsync(cancellationToken);

        if (expectedLayoutId is not { } layoutId)
            return Fail(command, "Turnout node not found");

        // Example: node N belongs to layout A but the command claims layout B; the lookup returns
        // A, A differs from B, and the request fails before anything is broadcast.
        if (layoutId != command.LayoutId)
            return Fail(command, "Turnout node does not belong to the claimed layout");

        // The enum is sent by name, so the hub receives the string Normal or Reverse.
        await _hubClient.TurnoutPositionChanged(command.NodeGuid, command.Position.ToString(), false);

        _logger.LogInformation(
            "[SetTurnoutPosition] (SimOnly) node {NodeGuid} on layout {LayoutId} → {Position} (local sim broadcast).",
            command.NodeGuid, command.LayoutId, command.Position);

        return new SetTurnoutPositionResult
        {
            Success = true,
            NodeGuid = command.NodeGuid,
            RequestedPosition = command.Position,
        };
    }

    /// <summary>
    /// Failure results carry NodeGuid but leave RequestedPosition null.
    /// </summary>
    private static SetTurnoutPositionResult Fail(SetTurnoutPositionCommand command, string message) =>
        new() { Success = false, ErrorMessage = message, NodeGuid = command.NodeGuid };
}
