namespace NorraTia.Application.Common.Behaviors;

/// <summary>
/// Defines a pipeline behavior that wraps around handler execution.
/// </summary>
/// <typeparam name="TRequest">The type of the request.</typeparam>
/// <typeparam name="TResponse">The type of the response.</typeparam>
public interface IPipelineBehavior<in TRequest, TResponse>
{
    /// <summary>
    /// Calls next() to run the rest of the pipeline and the handler; skipping the call
    /// short-circuits them.
    /// </summary>
    Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken);
}

/// <summary>
/// Takes no arguments, so a behavior cannot swap the request passed on to the handler.
/// </summary>
public delegate Task<TResponse> RequestHandlerDelegate<TResponse>();
