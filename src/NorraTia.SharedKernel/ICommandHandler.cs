namespace NorraTia.SharedKernel;

/// <summary>
/// Handles <typeparamref name="TCommand"/>; registered by assembly scan and run by the dispatcher.
/// </summary>
public interface ICommandHandler<in TCommand, TResult> where TCommand : ICommand<TResult>
{
    Task<TResult> HandleAsync(TCommand command, CancellationToken cancellationToken = default);
}
