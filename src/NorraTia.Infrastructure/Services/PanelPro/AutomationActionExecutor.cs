/*
 * Runs an automation action tree depth-first for one layout and reports how each node went.
 * ExecuteAsync times the whole run and hands RunAsync one shared ActionExecutionResult. That
 * result gains one detail per node in pre-order: a node first, then each child subtree in turn.
 * Variable values and ${name} expansion go through the injected variables service, keyed by the
 * layout id. Validate walks the same tree without running anything and returns its problems as the
 * list inside a successful result.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.PanelPro.Automation;

namespace NorraTia.Infrastructure.Services.PanelPro;

/// <summary>
/// Runs an automation rule's action tree: each node, then its children in order.
/// SetVariable (parameters "Name", "Value") sets a layout variable; HttpRequest ("Url", optional
/// "Method" (GET), "Body", "ContentType" (application/json)) calls the address and succeeds on a
/// 2xx answer. "${name}" in a value, address or body is filled from the layout's variables.
/// NetRequest and ExpressionAction have no executor here: Validate names them and a run records
/// them as failed. A failed action does not stop the ones after it.
/// </summary>
public class AutomationActionExecutor : IAutomationActionExecutor
{
    private readonly IVariablesAndMacrosService _variables;
    private readonly HttpClient _httpClient;
    private readonly ILogger<AutomationActionExecutor> _logger;

    public AutomationActionExecutor(IVariablesAndMacrosService variables, HttpClient httpClient, ILogger<AutomationActionExecutor> logger)
    {
        _variables = variables;
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<Result<ActionExecutionResult>> ExecuteAsync(ActionNode action, Guid layoutId, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        var result = new ActionExecutionResult();
        await RunAsync(action, layoutId, result, ct);
        // Only details marked successful are counted. For example, three nodes where one HTTP call
        // answered 500 give 2 here, while Details holds 3.
        result.ActionsExecuted = result.Details.Count(d => d.Success);
        result.ExecutionTimeMs = sw.ElapsedMilliseconds;
        // The result is a success even when actions failed, so callers read the failures from
        // Details.
        return Result<ActionExecutionResult>.Success(result);
    }

    /// <inheritdoc />
    public Result<List<string>> Validate(ActionNode action)
    {
        var errors = new List<string>();
        // An empty error list means the tree passed. Paths read root, root.0, root.0.1 and so on,
        // by child index.
        Validate(action, "root", errors);
        return Result<List<string>>.Success(errors);
    }

    private async Task RunAsync(ActionNode node, Guid layoutId, ActionExecutionResult result, CancellationToken ct)
    {
        var detail = new ActionExecutionDetail { ActionType = node.Type.ToString() };
        try
        {
            switch (node.Type)
            {
                case ActionNodeType.SetVariable:
                    // The value is expanded before it is stored, so the variable holds the
                    // filled-in text and NewValue reports that text. A missing Value stores an
                    // empty string.
                    var value = _variables.ExpandVariables(layoutId, node.Parameters.GetValueOrDefault("Value") ?? string.Empty);
                    // A missing Name makes the indexer throw KeyNotFoundException, which the catch
                    // below records as this node's error.
                    _variables.SetVariable(layoutId, node.Parameters["Name"], value);
                    detail.NewValue = value;
                    detail.Success = true;
                    break;
                case ActionNodeType.HttpRequest:
                    // An absent Method means GET. An absent Url throws from the indexer and is
                    // recorded like any other failure.
                    using (var request = new HttpRequestMessage(
                        new HttpMethod(node.Parameters.GetValueOrDefault("Method") ?? "GET"),
                        _variables.ExpandVariables(layoutId, node.Parameters["Url"])))
                    {
                        if (node.Parameters.TryGetValue("Body", out var body))
                            request.Content = new StringContent(_variables.ExpandVariables(layoutId, body), Encoding.UTF8,
                                node.Parameters.GetValueOrDefault("ContentType") ?? "application/json");
                        using var response = await _httpClient.SendAsync(request, ct);
                        // NewValue carries the status code as text, for example "404", whether or
                        // not the call succeeded.
                        detail.NewValue = ((int)response.StatusCode).ToString();
                        detail.Success = response.IsSuccessStatusCode;
                        if (!detail.Success)
                            detail.ErrorMessage = $"{request.RequestUri} answered {(int)response.StatusCode}";
                    }
                    break;
                default:
                    detail.ErrorMessage = $"No executor for {node.Type} actions";
                    break;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The filter lets a cancellation of ct escape the whole run. Other cancellations, such
            // as an HttpClient timeout while ct is still live, land here as a failed action.
            _logger.LogWarning(ex, "Automation action {ActionType} failed on layout {LayoutId}", node.Type, layoutId);
            detail.ErrorMessage = ex.Message;
        }
        // The detail is added before the children run, which keeps Details in pre-order.
        result.Details.Add(detail);

        // Children run even when this node failed, so a failure never prunes its subtree.
        foreach (var child in node.Children)
            await RunAsync(child, layoutId, result, ct);
    }

    private static void Validate(ActionNode node, string path, List<string> errors)
    {
        switch (node.Type)
        {
            case ActionNodeType.SetVariable:
                if (string.IsNullOrWhiteSpace(node.Parameters.GetValueOrDefault("Name")))
                    errors.Add($"{path}: SetVariable needs a Name");
                break;
            case ActionNodeType.HttpRequest:
                if (!Uri.TryCreate(node.Parameters.GetValueOrDefault("Url"), UriKind.Absolute, out _))
                    errors.Add($"{path}: HttpRequest needs an absolute Url");
                break;
            default:
                // An unknown type still has its children checked, unlike in the expression
                // validator.
                errors.Add($"{path}: no executor for {node.Type} actions");
                break;
        }

        for (var i = 0; i < node.Children.Count; i++)
            Validate(node.Children[i], $"{path}.{i}", errors);
    }
}
