namespace NorraTia.Domain.Exceptions;

/// <summary>
/// Thrown when a caller invokes an operation that is not valid for the target's current state.
/// </summary>
public class InvalidOperationDomainException : DomainException
{
    /// <summary>
    /// Takes a message only; there is no inner-exception constructor.
    /// </summary>
    public InvalidOperationDomainException(string message) : base(message) { }
}
