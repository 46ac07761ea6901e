namespace NorraTia.Domain.Exceptions;

/// <summary>
/// Base exception for domain-specific exceptions.
/// </summary>
public class DomainException : Exception
{
    /// <summary>
    /// Both constructors need a message; subclasses build theirs from their own data.
    /// </summary>
    public DomainException(string message) : base(message) { }
    public DomainException(string message, Exception innerException) : base(message, innerException) { }
}
