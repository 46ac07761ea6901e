/*
 * Takes ExternalStateDelta values in through Publish and hands them to readers as an asynchronous
 * stream.
 */
namespace NorraTia.Application.Interfaces;

public interface IExternalStateDeltaIngress
{
    bool Publish(ExternalStateDelta delta);
    IAsyncEnumerable<ExternalStateDelta> ReadAllAsync(CancellationToken cancellationToken = default);
}
