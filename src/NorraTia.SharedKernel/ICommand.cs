namespace NorraTia.SharedKernel;

/// <summary>
/// A request that changes state and returns <typeparamref name="TResult"/>.
/// </summary>
public interface ICommand<TResult>
{
}
