/*
 * Streams a turn's events one by one as an async sequence, and ct can cancel it.
 */
namespace NorraTia.Application.Interfaces;

public interface IWebbAuthoringService
{
    IAsyncEnumerable<WebbTurnEvent> StreamTurnAsync(WebbTurnRequest request, CancellationToken ct);
}
