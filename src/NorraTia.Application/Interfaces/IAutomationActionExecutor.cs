using NorraTia.Application.Common;
using NorraTia.Domain.Entities.PanelPro.Automation;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Executes an automation action (SetVariable / NetRequest /
/// HttpRequest / ExpressionAction). Each implementation owns one action type
/// and is dispatched to by the engine via ActionNodeType discriminator.
/// </summary>
public interface IAutomationActionExecutor
{
    /// <summary>
    /// A failure is returned inside the Result rather than thrown, which lets the engine carry on
    /// with other actions.
    /// </summary>
    Task<Result<ActionExecutionResult>> ExecuteAsync(
        ActionNode action,
        Guid layoutId,
        CancellationToken ct = default);

    /// <summary>
    /// Checks an action without running it and returns the list of messages.
    /// </summary>
    Result<List<string>> Validate(ActionNode action);
}
