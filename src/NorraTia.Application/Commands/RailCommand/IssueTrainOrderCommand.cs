/*
 * Issues a numbered train order inside an operations session. The session must match the
 * organization, be Active and not be soft-deleted, or a failure result is returned with nothing
 * saved. The order number is one past the highest number among the session's non-deleted orders.
 * It is separate from the track warrant sequence because it reads only TrainOrders. The required
 * fields go to Create, and each optional field is then applied through its own setter only when
 * present. A single save follows.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class IssueTrainOrderCommand : ICommand<IssueTrainOrderResult>
{
    public Guid OrganizationId { get; set; }

    public Guid OpsSessionId { get; set; }

    public TrainOrderType Type { get; set; }

    public Guid IssuedByParticipantId { get; set; }

    public string? AffectedTrainNames { get; set; }

    public Guid? EffectiveAtBlockId { get; set; }

    public TimeSpan? IssuedAtOpsTime { get; set; }

    public TimeSpan? ExpiresAtOpsTime { get; set; }

    public string OrderText { get; set; } = string.Empty;
}

public class IssueTrainOrderResult
{
    public Guid TrainOrderId { get; set; }

    public int OrderNumber { get; set; }

    public bool Success { get; set; }

    public string? ErrorMessage { get; set; }
}

public class IssueTrainOrderCommandHandler : ICommandHandler<IssueTrainOrderCommand, IssueTrainOrderResult>
{
    private readonly IApplicationDbContext _context;

    public IssueTrainOrderCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<IssueTrainOrderResult> HandleAsync(IssueTrainOrderCommand command, CancellationToken cancellationToken = default)
    {
        var sessionIsActive = await _context.OpsSessions
            .AnyAsync(s => s.Id == command.OpsSessionId && s.OrganizationId == command.OrganizationId && s.Status == OpsSessionStatus.Active && s.DeletedAt == null, cancellationToken);
        
        if (!sessionIsActive)
        {
            return new IssueTrainOrderResult { Success = false, ErrorMessage = "An active operations session is required to issue a train order." };
        }

        // An empty session yields null from the nullable max, which becomes 0 and then 1. Existing
        // orders 3 and 7 give 8.
        var orderNumberCounter = await _context.TrainOrders
            .Where(o => o.OpsSessionId == command.OpsSessionId && o.DeletedAt == null)
            .MaxAsync(o => (int?)o.OrderNumber, cancellationToken) ?? 0;

        int nextOrderNumber = orderNumberCounter + 1;

        var order = TrainOrder.Create(
            command.OrganizationId, 
            command.OpsSessionId, 
            nextOrderNumber, 
            command.Type, 
            command.IssuedByParticipantId, 
            command.OrderText);

        // Null, empty and whitespace-only text are all skipped, so the setter never receives blank
        // names.
        if (!string.IsNullOrWhiteSpace(command.AffectedTrainNames))
            order.SetAffectedTrainNames(command.AffectedTrainNames);

        // The nullable itself is passed, and the HasValue guard keeps null from reaching the
        // setter.
        if (command.EffectiveAtBlockId.HasValue)
            order.SetEffectiveAtBlock(command.EffectiveAtBlockId);

        // Unlike a track warrant, the issue time is optional here and is left to the entity's own
        // default when absent.
        if (command.IssuedAtOpsTime.HasValue)
            order.SetIssuedAtOpsTime(command.IssuedAtOpsTime.Value);

        if (command.ExpiresAtOpsTime.HasValue)
            order.SetExpiresAtOpsTime(command.ExpiresAtOpsTime.Value);

        _context.TrainOrders.Add(order);

        await _context.SaveChangesAsync(cancellationToken);

        return new IssueTrainOrderResult
        {
            TrainOrderId = order.Id,
            OrderNumber = nextOrderNumber,
            Success = true
        };
    }
}
