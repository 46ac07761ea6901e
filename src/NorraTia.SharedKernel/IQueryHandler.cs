namespace NorraTia.SharedKernel;

/// <summary>
/// Handles <typeparamref name="TQuery"/>; registered by assembly scan and run by the dispatcher.
/// </summary>
public interface IQueryHandler<in TQuery, TResult> where TQuery : IQuery<TResult>
{
    Task<TResult> HandleAsync(TQuery query, CancellationToken cancellationToken = default);
}
