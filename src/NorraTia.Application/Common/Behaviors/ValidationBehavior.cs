/*
 * Runs every registered FluentValidation validator for a request before its handler and stops the
 * pipeline with an exception when any rule fails. The thrown ValidationException is the class
 * declared here, which takes precedence over FluentValidation's type of the same name, and it
 * groups the failure messages by property name.
 */
using System.Linq;
using FluentValidation;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Common.Behaviors;

public class ValidationBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
{
    private readonly IEnumerable<IValidator<TRequest>> _validators;
    private readonly ILogger<ValidationBehavior<TRequest, TResponse>> _logger;

    public ValidationBehavior(
        IEnumerable<IValidator<TRequest>> validators,
        ILogger<ValidationBehavior<TRequest, TResponse>> logger)
    {
        _validators = validators;
        _logger = logger;
    }

    public async Task<TResponse> Handle(
        TRequest request,
        RequestHandlerDelegate<TResponse> next,
        CancellationToken cancellationToken)
    {
        if (!_validators.Any())
        {
            return await next();
        }

        var context = new FluentValidation.ValidationContext<TRequest>(request);

        // All validators run concurrently over one shared ValidationContext, and their errors are
        // merged into one list.
        var validationResults = await Task.WhenAll(
            _validators.Select(v => v.ValidateAsync(context, cancellationToken)));

        var failures = validationResults
            .SelectMany(result => result.Errors)
            .Where(failure => failure != null)
            .ToList();

        if (failures.Any())
        {
            var requestName = typeof(TRequest).Name;
            _logger.LogWarning(
                "Validation failed for {RequestName} with {ErrorCount} errors",
                requestName,
                failures.Count);

            throw new ValidationException(failures);
        }

        return await next();
    }
}

public class ValidationException : Exception
{
    public ValidationException()
        : base("One or more validation failures have occurred.")
    {
        Errors = new Dictionary<string, string[]>();
    }

    public ValidationException(IEnumerable<FluentValidation.Results.ValidationFailure> failures)
        : this()
    {
        // Two failures on Price and one on Url give a Price key with two messages and a Url key
        // with one; the chained constructor supplies the default exception message.
        Errors = failures
            .GroupBy(e => e.PropertyName, e => e.ErrorMessage)
            .ToDictionary(failureGroup => failureGroup.Key, failureGroup => failureGroup.ToArray());
    }

    public IDictionary<string, string[]> Errors { get; }
}
