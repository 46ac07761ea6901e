namespace NorraTia.Application.Common.Exceptions;

/// <summary>
/// Thrown by a handler when the entity a request names does not exist.
/// </summary>
public class NotFoundException : Exception
{
    public NotFoundException(string message)
        : base(message)
    {
    }
}
