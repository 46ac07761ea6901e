using NorraTia.SharedKernel;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Dispatches commands and queries to their handlers.
/// </summary>
public interface IRequestDispatcher
{
    /// <summary>
    /// Commands go through SendAsync and queries through QueryAsync; each resolves its own handler
    /// type.
    /// </summary>
    Task<TResult> SendAsync<TResult>(ICommand<TResult> command, CancellationToken cancellationToken = default);

    Task<TResult> QueryAsync<TResult>(IQuery<TResult> query, CancellationToken cancellationToken = default);
}
