/*
 * Records a manual movement as an operations event, with the serialized payload as its event data
 * and the payload's group set as its train. A session and a user are attached only when they are
 * given. The transfers callback receives the new event's id so each transfer can refer to it. The
 * event is appended to the event store before any transfers are added to the database context and
 * saved, in a separate step.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using System.Text.Json;

namespace NorraTia.Application.RailCommand.Groups;

/// <inheritdoc />
public sealed class MovementEventWriter : IMovementEventWriter
{
    private readonly IEventStore _eventStore;
    private readonly IApplicationDbContext _db;

    public MovementEventWriter(IEventStore eventStore, IApplicationDbContext db)
    {
        _eventStore = eventStore;
        _db = db;
    }

    public async Task<OperationsEvent> WriteAsync(
        Guid organizationId,
        Guid layoutId,
        MovementEventPayload payload,
        Func<Guid, IEnumerable<AssetTransfer>> transfers,
        Guid? sessionId = null,
        string? userId = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(transfers);

        var movementEvent = OperationsEvent.Create(
            layoutId: layoutId,
            organizationId: organizationId,
            eventType: OperationsEventType.MovementManual,
            sourceNodeId: payload.BlockId,
            eventData: JsonSerializer.Serialize(payload));

        movementEvent.SetTrain(payload.GroupId);
        if (sessionId.HasValue)
            movementEvent.SetSession(sessionId);
        if (userId is not null)
            movementEvent.SetUser(userId);

        // ToList runs the callback once, here, before the event is appended.
        var assetTransfers = transfers(movementEvent.Id).ToList();

        await _eventStore.AppendAsync(new[] { movementEvent }, ct);

        // When there are no transfers, SaveChanges is not called at all.
        if (assetTransfers.Count > 0)
        {
            foreach (var t in assetTransfers)
                _db.Set<AssetTransfer>().Add(t);
            await _db.SaveChangesAsync(ct);
        }

        return movementEvent;
    }
}
