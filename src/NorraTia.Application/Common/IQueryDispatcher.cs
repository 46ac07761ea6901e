using NorraTia.SharedKernel;

namespace NorraTia.Application.Common;

/// <summary>
/// Bridges the Application layer to a concrete query dispatcher implementation
/// without binding Application to the infrastructure package.
/// Implementations should resolve the dispatcher from the scoped service provider.
/// </summary>
public interface IQueryDispatcher
{
    /// <summary>
    /// Query counterpart of ICommandDispatcher.DispatchAsync; the result type is fixed by
    /// IQuery&lt;TResult&gt;.
    /// </summary>
    Task<TResult> DispatchAsync<TResult>(
        IQuery<TResult> query,
        CancellationToken cancellationToken = default);
}
