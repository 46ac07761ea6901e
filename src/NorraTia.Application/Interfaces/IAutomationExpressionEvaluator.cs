using NorraTia.Application.Common;
using NorraTia.Domain.Entities.PanelPro.Automation;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Evaluates an <see cref="ExpressionNode"/> tree against the
/// current runtime context.
/// </summary>
public interface IAutomationExpressionEvaluator
{
    /// <summary>
    /// Evaluates to a boolean inside a Result, so a failed evaluation is kept apart from false.
    /// </summary>
    Task<Result<bool>> EvaluateAsync(
        ExpressionNode expression,
        Guid layoutId,
        CancellationToken ct = default);

    /// <summary>
    /// Checks the tree without evaluating it against runtime state.
    /// </summary>
    Result<List<string>> Validate(ExpressionNode expression);
}
