/*
 * Dry-runs a stored automation rule. It loads the rule for the current organization, deserializes
 * its expression tree JSON, then validates and evaluates it against the rule's layout. Only when
 * asked, and only when the expression is true, it validates and runs the rule's action tree. A
 * Stopwatch started after the rule lookup times deserialization, evaluation and any action run.
 * Validation messages come back with Success true, so callers must check ValidationErrors as well
 * as Success.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.PanelPro.Automation;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.PanelPro;

public class TestAutomationRuleCommand : ICommand<TestAutomationRuleResult>
{
    public Guid RuleId { get; set; }
    /// <summary>
    /// False by default, so a test only evaluates the expression unless the caller opts in to
    /// running actions.
    /// </summary>
    public bool ExecuteActions { get; set; } = false;
}

public class TestAutomationRuleResult
{
    public bool Success { get; set; }
    public bool ExpressionResult { get; set; }
    public int ActionsExecuted { get; set; }
    /// <summary>
    /// Stays 0 on the early returns before evaluation, since only the later results copy the
    /// stopwatch reading.
    /// </summary>
    public long ExecutionTimeMs { get; set; }
    /// <summary>
    /// Filled only when validation of the expression or of the actions gives at least one message;
    /// otherwise it stays empty.
    /// </summary>
    public List<string> ValidationErrors { get; set; } = new();
    public string? ErrorMessage { get; set; }
}

public class TestAutomationRuleCommandHandler : ICommandHandler<TestAutomationRuleCommand, TestAutomationRuleResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly IAutomationExpressionEvaluator _expressionEvaluator;
    private readonly IAutomationActionExecutor _actionExecutor;
    private readonly ILogger<TestAutomationRuleCommandHandler> _logger;

    public TestAutomationRuleCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        IAutomationExpressionEvaluator expressionEvaluator,
        IAutomationActionExecutor actionExecutor,
        ILogger<TestAutomationRuleCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _expressionEvaluator = expressionEvaluator;
        _actionExecutor = actionExecutor;
        _logger = logger;
    }

    public async Task<TestAutomationRuleResult> HandleAsync(TestAutomationRuleCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Automatically get organization (tenant) ID from authenticated user context
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new TestAutomationRuleResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Get the rule
            var rule = await _context.AutomationRules
                .FirstOrDefaultAsync(r => r.Id == command.RuleId && r.OrganizationId == tenantId.Value && r.DeletedAt == null, cancellationToken);

            if (rule == null)
            {
                return new TestAutomationRuleResult
                {
                    Success = false,
                    ErrorMessage = "Automation rule not found"
                };
            }

            // Started after the database lookup, so the lookup time is not part of
            // ExecutionTimeMs.
            var sw = Stopwatch.StartNew();

            // Deserialize expression tree
            var expressionNode = JsonSerializer.Deserialize<ExpressionNode>(rule.ExpressionTreeJson);
            // System.Text.Json returns null for a JSON null literal, while malformed JSON throws
            // and reaches the catch with the generic message.
            if (expressionNode == null)
            {
                return new TestAutomationRuleResult
                {
                    Success = false,
                    ErrorMessage = "Failed to deserialize expression tree"
                };
            }

            // Validate expression
            var validateResult = _expressionEvaluator.Validate(expressionNode);
            // Only a successful validation with at least one message stops here; this result keeps
            // ExpressionResult false and ExecutionTimeMs 0.
            if (validateResult.IsSuccess && validateResult.Value.Count > 0)
            {
                return new TestAutomationRuleResult
                {
                    Success = true,
                    ValidationErrors = validateResult.Value
                };
            }

            // Evaluate expression
            var evalResult = await _expressionEvaluator.EvaluateAsync(expressionNode, rule.LayoutId, cancellationToken);
            // A failed evaluation is reported as an error, so no actions run and the caller can
            // tell failure from a false result.
            if (!evalResult.IsSuccess)
            {
                sw.Stop();
                return new TestAutomationRuleResult
                {
                    Success = false,
                    ErrorMessage = "Failed to evaluate expression",
                    ExecutionTimeMs = sw.ElapsedMilliseconds
                };
            }
            var expressionResult = evalResult.Value;

            // Optionally execute actions if expression evaluates to true
            int actionsExecuted = 0;
            // Example: with ExecuteActions true and an expression that evaluates to false, no
            // action JSON is read, and the result is Success true, ExpressionResult false,
            // ActionsExecuted 0.
            if (command.ExecuteActions && expressionResult)
            {
                var actionNode = JsonSerializer.Deserialize<ActionNode>(rule.ActionTreeJson);
                // A null action tree runs nothing and leaves actionsExecuted at 0.
                if (actionNode != null)
                {
                    // Validate actions
                    var actionValidateResult = _actionExecutor.Validate(actionNode);
                    // Returned with ExpressionResult true, so the caller sees that the condition
                    // held but the actions were rejected before any ran.
                    if (actionValidateResult.IsSuccess && actionValidateResult.Value.Count > 0)
                    {
                        sw.Stop();
                        return new TestAutomationRuleResult
                        {
                            Success = true,
                            ExpressionResult = expressionResult,
                            ValidationErrors = actionValidateResult.Value,
                            ExecutionTimeMs = sw.ElapsedMilliseconds
                        };
                    }

                    // Execute actions
                    var actionResult = await _actionExecutor.ExecuteAsync(actionNode, rule.LayoutId, cancellationToken);
                    // When execution does not succeed, actionsExecuted stays 0 and the final
                    // result still has Success true.
                    if (actionResult.IsSuccess)
                    {
                        actionsExecuted = actionResult.Value.ActionsExecuted;
                    }
                }
            }

            sw.Stop();

            _logger.LogInformation(
                "Tested automation rule {RuleId}: expression={ExprResult}, actions={ActionsExecuted}",
                rule.Id, expressionResult, actionsExecuted);

            return new TestAutomationRuleResult
            {
                Success = true,
                ExpressionResult = expressionResult,
                ActionsExecuted = actionsExecuted,
                ExecutionTimeMs = sw.ElapsedMilliseconds
            };
        }
        catch (Exception ex)
        {
            // Any exception, including a JSON parse error, yields Success false with no timing or
            // expression result.
            _logger.LogError(ex, "Error testing automation rule {RuleId}", command.RuleId);
            return new TestAutomationRuleResult
            {
                Success = false,
                ErrorMessage = "An error occurred while testing the automation rule"
            };
        }
    }
}
