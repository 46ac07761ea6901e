using NorraTia.SharedKernel;

namespace NorraTia.Application.Common;

/// <summary>
/// Bridges the Application layer to a concrete command dispatcher implementation
/// without binding Application to the infrastructure package.
/// Implementations should resolve the dispatcher from the scoped service provider.
/// </summary>
public interface ICommandDispatcher
{
    /// <summary>
    /// Returns whatever the resolved handler produces for the command; the result type is fixed by
    /// the command's ICommand&lt;TResult&gt; declaration.
    /// </summary>
    Task<TResult> DispatchAsync<TResult>(
        ICommand<TResult> command,
        CancellationToken cancellationToken = default);
}
