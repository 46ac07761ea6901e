/*
 * Outcome of one operation step, built through the static factories.
 */
namespace NorraTia.Application.Interfaces;

public record OperationResult
{
    public bool Success { get; init; }
    public bool ShouldBreak { get; init; }
    public bool ShouldContinue { get; init; }
    public string? Message { get; init; }
    /// <summary>
    /// No factory sets OutputValue or ExecutionTime, so they stay null and zero unless set in an
    /// initializer or with-expression.
    /// </summary>
    public object? OutputValue { get; init; }
    public TimeSpan ExecutionTime { get; init; }

    public static OperationResult Ok(string? message = null)
        => new() { Success = true, Message = message };

    public static OperationResult Fail(string message)
        => new() { Success = false, Message = message };

    /// <summary>
    /// BreakLoop and ContinueLoop both report Success as true, so only ShouldBreak or
    /// ShouldContinue tells them apart from Ok.
    /// </summary>
    public static OperationResult BreakLoop()
        => new() { Success = true, ShouldBreak = true };

    public static OperationResult ContinueLoop()
        => new() { Success = true, ShouldContinue = true };
}
