/*
 * Declares an asynchronous contract for sending a batch of operations events for one layout, with
 * optional cancellation.
 */
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Services.RailCommand;

public interface IOperationsEventBroadcaster
{
    Task BroadcastEventsAsync(
        Guid layoutId,
        IReadOnlyList<OperationsEvent> events,
        CancellationToken cancellationToken = default);
}
