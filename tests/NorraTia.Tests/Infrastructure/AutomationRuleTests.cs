/*
 * Drives TestAutomationRuleCommandHandler over rules stored in EF InMemory, with expressions and
 * action trees serialised to JSON and variables held per layout in one VariablesAndMacrosService.
 * A recording HTTP handler captures every request an action makes. The first test shows a dry run
 * that evaluates without acting, then a run that executes a nested action tree with variable
 * substitution. The second test shows validation errors for a malformed expression and for an
 * action with no executor, then a comparison that fails to evaluate.
 */
using System.Net;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Commands.PanelPro;
using NorraTia.Domain.Entities.PanelPro.Automation;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;
using NorraTia.Infrastructure.Services.PanelPro;
using NorraTia.Infrastructure.Services.Simulation;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// Testing an automation rule through TestAutomationRuleCommandHandler with
/// AutomationExpressionEvaluator and AutomationActionExecutor over the layout's variables.
/// </summary>
public class AutomationRuleTests
{
    /// <summary>
    /// Answers every request with 200 and records its method, full URL and body text, so the tests
    /// can assert exactly what an action sent.
    /// </summary>
    private sealed class RecordingHandler : HttpMessageHandler
    {
        public List<(HttpMethod Method, string Url, string? Body)> Requests { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add((request.Method, request.RequestUri!.ToString(),
                request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken)));
            return new HttpResponseMessage(HttpStatusCode.OK);
        }
    }

    /// <summary>
    /// Builds one comparison leaf. The expected value is always passed as a string and is compared
    /// with the variable's current value.
    /// </summary>
    private static ExpressionNode Compare(string variable, CompareOperator op, string value) =>
        new() { Type = "Compare", Variable = variable, Operator = op, Value = value };

    /// <summary>
    /// The tenant is set to the organisation the tests create rules under. The evaluator and the
    /// executor share one variables service, so they both see values the test sets, and values an
    /// action sets can be read back.
    /// </summary>
    private static (TestAutomationRuleCommandHandler Handler, TenantDbContext Context, VariablesAndMacrosService Variables, RecordingHandler Http) SetUp(Guid organization)
    {
        var options = new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options;
        var context = new TenantDbContext(options);
        var tenant = new TenantService(context);
        tenant.SetCurrentTenant(organization);
        // The conditions engine serves only macro waits and conditionals, which rules don't use.
        var variables = new VariablesAndMacrosService(NullLogger<VariablesAndMacrosService>.Instance,
            new SimulationEngine(NullLogger<SimulationEngine>.Instance), null!);
        var http = new RecordingHandler();
        var handler = new TestAutomationRuleCommandHandler(context, tenant,
            new AutomationExpressionEvaluator(variables),
            new AutomationActionExecutor(variables, new HttpClient(http), NullLogger<AutomationActionExecutor>.Instance),
            NullLogger<TestAutomationRuleCommandHandler>.Instance);
        return (handler, context, variables, http);
    }

    /// <summary>
    /// Saves the rule with its expression and actions as JSON and returns the id the command uses
    /// to name it.
    /// </summary>
    private static async Task<Guid> AddRuleAsync(TenantDbContext context, Guid organization, Guid layoutId, ExpressionNode expression, ActionNode actions)
    {
        var rule = AutomationRule.Create(organization, layoutId, "Yard full",
            JsonSerializer.Serialize(expression), JsonSerializer.Serialize(actions), 1, 1000);
        context.AutomationRules.Add(rule);
        await context.SaveChangesAsync();
        return rule.Id;
    }

    [Fact]
    public async Task A_true_condition_runs_the_action_tree_in_order_and_a_plain_test_runs_nothing()
    {
        var organization = Guid.NewGuid();
        var (handler, context, variables, http) = SetUp(organization);
        var layoutId = Guid.NewGuid();
        variables.SetVariable(layoutId, "yard.cars", 42);
        variables.SetVariable(layoutId, "yard.mode", "Switching");
        // Evaluates true: 42 is at least 40, and "Switching" is not "closed", so the Not is true
        // and therefore the And is true.
        var expression = new ExpressionNode
        {
            Type = "And",
            Children =
            {
                Compare("yard.cars", CompareOperator.GreaterThanOrEqual, "40"),
                new ExpressionNode { Type = "Not", Children = { Compare("yard.mode", CompareOperator.Equal, "closed") } }
            }
        };
        // The root sets yard.alert from a template, and its child posts a body built from the same
        // variable, so a full run counts two actions.
        var actions = new ActionNode
        {
            Type = ActionNodeType.SetVariable,
            Parameters = { ["Name"] = "yard.alert", ["Value"] = "full at ${yard.cars}" },
            Children =
            {
                new ActionNode
                {
                    Type = ActionNodeType.HttpRequest,
                    Parameters = { ["Url"] = "http://panel.test/alerts", ["Method"] = "POST", ["Body"] = "{\"cars\":${yard.cars}}" }
                }
            }
        };
        var ruleId = await AddRuleAsync(context, organization, layoutId, expression, actions);

        // ExecuteActions is left off, so the rule is only evaluated: no action is counted and
        // yard.alert stays unset.
        var dryRun = await handler.HandleAsync(new TestAutomationRuleCommand { RuleId = ruleId });
        Assert.True(dryRun.ExpressionResult);
        Assert.Equal(0, dryRun.ActionsExecuted);
        Assert.Null(variables.GetVariable(layoutId, "yard.alert"));

        var run = await handler.HandleAsync(new TestAutomationRuleCommand { RuleId = ruleId, ExecuteActions = true });

        Assert.True(run.Success);
        Assert.True(run.ExpressionResult);
        Assert.Equal(2, run.ActionsExecuted);
        // ${yard.cars} resolves to 42 in both the variable text and the request body, and the
        // child's POST is the only request recorded.
        Assert.Equal("full at 42", variables.GetVariable(layoutId, "yard.alert"));
        var request = Assert.Single(http.Requests);
        Assert.Equal((HttpMethod.Post, "http://panel.test/alerts", "{\"cars\":42}"), request);
    }

    [Fact]
    public async Task Rule_errors_are_reported_and_a_failed_comparison_runs_no_action()
    {
        var organization = Guid.NewGuid();
        var (handler, context, variables, http) = SetUp(organization);
        var layoutId = Guid.NewGuid();
        variables.SetVariable(layoutId, "signal.east", "Clear");
        var post = new ActionNode { Type = ActionNodeType.HttpRequest, Parameters = { ["Url"] = "http://panel.test/x" } };

        // Not is given two children, which validation rejects. The handler still reports success
        // and lists the error against the root node.
        var malformed = await AddRuleAsync(context, organization, layoutId,
            new ExpressionNode { Type = "Not", Children = { Compare("a", CompareOperator.Equal, "1"), Compare("b", CompareOperator.Equal, "1") } }, post);
        var invalid = await handler.HandleAsync(new TestAutomationRuleCommand { RuleId = malformed, ExecuteActions = true });
        Assert.True(invalid.Success);
        Assert.Equal(["root: Not needs exactly one condition"], invalid.ValidationErrors);

        // The comparison reads true even though "Clear" and "CLEAR" differ in case, so the rule
        // reaches its actions, and the NetRequest node is refused for lack of an executor.
        var unknownAction = await AddRuleAsync(context, organization, layoutId, Compare("signal.east", CompareOperator.Equal, "CLEAR"),
            new ActionNode { Type = ActionNodeType.NetRequest });
        var refused = await handler.HandleAsync(new TestAutomationRuleCommand { RuleId = unknownAction, ExecuteActions = true });
        Assert.True(refused.ExpressionResult);
        Assert.Equal(["root: no executor for NetRequest actions"], refused.ValidationErrors);

        // "Clear" has no order against a number: the evaluation fails instead of reading false.
        var evaluator = new AutomationExpressionEvaluator(variables);
        var ordering = Compare("signal.east", CompareOperator.GreaterThan, "3");
        Assert.False((await evaluator.EvaluateAsync(ordering, layoutId)).IsSuccess);
        // Stored as a rule, the failing comparison fails the whole test: there is no expression
        // result and no action. Across all three rules, no HTTP request was sent.
        var failing = await AddRuleAsync(context, organization, layoutId, ordering, post);
        var result = await handler.HandleAsync(new TestAutomationRuleCommand { RuleId = failing, ExecuteActions = true });
        Assert.False(result.Success);
        Assert.False(result.ExpressionResult);
        Assert.Equal(0, result.ActionsExecuted);
        Assert.Empty(http.Requests);
    }
}
