namespace NorraTia.Application.Common;

/// <summary>
/// Represents the result of an operation with success/failure state and optional validation errors.
/// This is the standard return type for all command handlers.
/// </summary>
public class Result
{
    public bool IsSuccess { get; }
    public string? Error { get; }
    public Dictionary<string, string[]> ValidationErrors { get; }

    protected Result(bool isSuccess, string? error, Dictionary<string, string[]>? validationErrors = null)
    {
        IsSuccess = isSuccess;
        Error = error;
        // ValidationErrors is never null, so callers can enumerate it without a null check.
        ValidationErrors = validationErrors ?? new Dictionary<string, string[]>();
    }

    /// <summary>
    /// Creates a successful result with no value
    /// </summary>
    public static Result Success() => new(true, null);

    /// <summary>
    /// Creates a failed result with an error message
    /// </summary>
    public static Result Failure(string error) => new(false, error);

    /// <summary>
    /// Creates a validation failure result with field-specific errors
    /// </summary>
    public static Result ValidationFailure(Dictionary<string, string[]> validationErrors) 
        => new(false, "Validation failed", validationErrors);

    /// <summary>
    /// Alias for Success() for backwards compatibility
    /// </summary>
    public static Result Ok() => Success();

    /// <summary>
    /// Alias for Failure() for backwards compatibility
    /// </summary>
    public static Result Fail(string error) => Failure(error);
}

/// <summary>
/// Represents the result of an operation with success/failure state and optional validation errors,
/// containing a value on success.
/// This is the standard return type for all command handlers.
/// </summary>
/// <typeparam name="T">The type of value returned on success</typeparam>
public class Result<T>
{
    public bool IsSuccess { get; }
    public T? Value { get; }
    public string? Error { get; }
    public Dictionary<string, string[]> ValidationErrors { get; }

    protected Result(bool isSuccess, T? value, string? error, Dictionary<string, string[]>? validationErrors = null) 
    {
        IsSuccess = isSuccess;
        Value = value;
        Error = error;
        // On failure Value is default(T), so for value types it can be 0 or false rather than
        // null.
        ValidationErrors = validationErrors ?? new Dictionary<string, string[]>();
    }

    /// <summary>
    /// Creates a successful result with a value
    /// </summary>
    public static Result<T> Success(T value) => new(true, value, null);

    /// <summary>
    /// Creates a failed result with an error message
    /// </summary>
    public static Result<T> Failure(string error) => new(false, default, error);

    /// <summary>
    /// Creates a failed result carrying one of the <see cref="ErrorCodes"/>
    /// </summary>
    public static Result<T> Failure(string error, string errorCode) => new(false, default, error) { ErrorCode = errorCode };

    /// <summary>
    /// The machine-readable code of a failure, when the handler gave one
    /// </summary>
    public string? ErrorCode { get; private init; }

    /// <summary>
    /// Creates a validation failure result with field-specific errors
    /// </summary>
    public static Result<T> ValidationFailure(Dictionary<string, string[]> validationErrors) 
        => new(false, default, "Validation failed", validationErrors);

    /// <summary>
    /// Alias for Success() for backwards compatibility
    /// </summary>
    public static Result<T> Ok(T value) => Success(value);

    /// <summary>
    /// Alias for Failure() for backwards compatibility
    /// </summary>
    public static Result<T> Fail(string error) => Failure(error);
}
