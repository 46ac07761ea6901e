namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for evaluating conditions and triggers defined in layout logic scripts.
/// Supports trackwork patterns, signal logic, and automation sequences.
/// </summary>
public interface IConditionsEngine
{
    /// <summary>
    /// Evaluate a single condition expression.
    /// </summary>
    /// <param name="layoutId">Layout context for evaluation.</param>
    /// <param name="condition">Condition to evaluate.</param>
    /// <returns>True if condition is met.</returns>
    bool EvaluateCondition(Guid layoutId, ConditionExpression condition);

    /// <summary>
    /// Evaluate a condition from JSON.
    /// </summary>
    /// <param name="layoutId">Layout context for evaluation.</param>
    /// <param name="conditionJson">Condition JSON.</param>
    /// <returns>True if condition is met.</returns>
    bool EvaluateConditionJson(Guid layoutId, string conditionJson);

    /// <summary>
    /// Execute an operation from a logic script.
    /// </summary>
    /// <param name="layoutId">Layout context.</param>
    /// <param name="operation">Operation to execute.</param>
    /// <param name="context">Execution context with runtime values.</param>
    /// <returns>Result of the operation.</returns>
    Task<OperationResult> ExecuteOperationAsync(Guid layoutId, Operation operation, OperationContext context);

    /// <summary>
    /// Execute an operation sequence from JSON.
    /// </summary>
    /// <param name="layoutId">Layout context.</param>
    /// <param name="scriptJson">Logic script JSON.</param>
    /// <param name="context">Execution context.</param>
    /// <returns>Result including any variables set.</returns>
    Task<OperationResult> ExecuteScriptAsync(Guid layoutId, string scriptJson, OperationContext context);

    /// <summary>
    /// Get a runtime variable value.
    /// </summary>
    /// <param name="layoutId">Layout context.</param>
    /// <param name="variableName">Variable name.</param>
    /// <returns>Variable value or null if not set.</returns>
    object? GetVariable(Guid layoutId, string variableName);

    /// <summary>
    /// Set a runtime variable value.
    /// </summary>
    /// <param name="layoutId">Layout context.</param>
    /// <param name="variableName">Variable name.</param>
    /// <param name="value">Variable value.</param>
    void SetVariable(Guid layoutId, string variableName, object value);

    /// <summary>
    /// Get all variables for a layout.
    /// </summary>
    /// <param name="layoutId">Layout context.</param>
    /// <returns>Dictionary of all variables.</returns>
    IReadOnlyDictionary<string, object?> GetAllVariables(Guid layoutId);

    /// <summary>
    /// Clear all variables for a layout.
    /// </summary>
    /// <param name="layoutId">Layout context.</param>
    void ClearVariables(Guid layoutId);

    /// <summary>
    /// Register a custom condition evaluator.
    /// </summary>
    /// <param name="conditionType">Condition type name.</param>
    /// <param name="evaluator">Evaluator function.</param>
    void RegisterConditionEvaluator(string conditionType, Func<Guid, ConditionExpression, bool> evaluator);

    /// <summary>
    /// Register a custom operation executor.
    /// </summary>
    /// <param name="operationType">Operation type name.</param>
    /// <param name="executor">Executor function.</param>
    void RegisterOperationExecutor(string operationType, Func<Guid, Operation, OperationContext, Task<OperationResult>> executor);

    /// <summary>
    /// Check all registered triggers and return those that should fire.
    /// </summary>
    /// <param name="layoutId">Layout context.</param>
    /// <returns>List of triggered triggers.</returns>
    IReadOnlyList<TriggerResult> EvaluateTriggers(Guid layoutId);

    /// <summary>
    /// Register a trigger for automatic evaluation.
    /// </summary>
    /// <param name="layoutId">Layout context.</param>
    /// <param name="trigger">Trigger definition.</param>
    void RegisterTrigger(Guid layoutId, TriggerDefinition trigger);

    /// <summary>
    /// Unregister a trigger.
    /// </summary>
    /// <param name="layoutId">Layout context.</param>
    /// <param name="triggerId">Trigger ID.</param>
    void UnregisterTrigger(Guid layoutId, Guid triggerId);
}
