namespace NorraTia.SharedKernel;

/// <summary>
/// A request that reads state and returns <typeparamref name="TResult"/>.
/// </summary>
public interface IQuery<TResult>
{
}
