using NorraTia.SharedKernel;

namespace NorraTia.Application.Common;

/// <summary>
/// Application-layer dispatcher contract. Wraps <see cref="ICommandDispatcher"/> and
/// <see cref="IQueryDispatcher"/> into a single handle for consumers that query and mutate.
/// Implementation is bound via DI in the Infrastructure layer (<c>ApplicationDispatcher</c>).
/// </summary>
public interface IDispatcher : ICommandDispatcher, IQueryDispatcher, IRequestDispatcher
{
    /// <summary>
    /// Mutating path; the result type is inferred from the command's ICommand&lt;TResult&gt;
    /// declaration, so no explicit type argument is needed.
    /// </summary>
    new Task<TResult> SendAsync<TResult>(
        ICommand<TResult> command,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Read path, kept apart from SendAsync so queries and commands go to different handler sets.
    /// </summary>
    new Task<TResult> QueryAsync<TResult>(
        IQuery<TResult> query,
        CancellationToken cancellationToken = default);
}
