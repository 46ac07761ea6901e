using NorraTia.Application.Common.Behaviors;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// ADR-0167 S3: UE5 command router.
///
/// The typed router is the single chokepoint between NorraTia and UE5.
/// Every physical-world command flows through IUe5CommandWriter.
/// </summary>
public interface IUe5CommandWriter<TRequest, TResponse>
{
    /// <summary>
    /// The router either runs the rest of the pipeline through next or returns a result itself
    /// without calling it.
    /// </summary>
    Task<TResponse> RouteAsync(
        TRequest command,
        RequestHandlerDelegate<TResponse> next,
        CancellationToken cancellationToken = default);
}
