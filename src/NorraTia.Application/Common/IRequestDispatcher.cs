using NorraTia.SharedKernel;

namespace NorraTia.Application.Common;

/// <summary>
/// Generic dispatcher interface that can route to either command or query handlers.
/// </summary>
public interface IRequestDispatcher
{
    /// <summary>
    /// Overload resolution on the argument type picks command or query routing at compile time.
    /// </summary>
    Task<TResult> SendAsync<TResult>(ICommand<TResult> command, CancellationToken cancellationToken = default);
    /// <summary>
    /// A request implementing both ICommand&lt;T&gt; and IQuery&lt;T&gt; would make a call to these
    /// overloads ambiguous.
    /// </summary>
    Task<TResult> SendAsync<TResult>(IQuery<TResult> query, CancellationToken cancellationToken = default);

    Task<TResult> QueryAsync<TResult>(IQuery<TResult> query, CancellationToken cancellationToken = default);
}
