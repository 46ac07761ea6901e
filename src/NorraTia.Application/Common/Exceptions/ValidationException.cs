using FluentValidation.Results;

namespace NorraTia.Application.Common.Exceptions;

/// <summary>
/// Validation failure raised by a handler itself, given as (property, message) pairs; it is the
/// pipeline's <see cref="Behaviors.ValidationException"/>, so the same catch sites see it.
/// </summary>
public class ValidationException : Behaviors.ValidationException
{
    public ValidationException(IEnumerable<(string PropertyName, string ErrorMessage)> failures)
        : base(failures.Select(f => new ValidationFailure(f.PropertyName, f.ErrorMessage)))
    {
    }
}
