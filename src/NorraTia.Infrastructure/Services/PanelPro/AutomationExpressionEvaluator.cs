/*
 * Evaluates a condition tree to true or false for one layout. EvaluateAsync refreshes the layout's
 * context variables once. Evaluate then walks the tree recursively, resolving each Compare node's
 * variable through the same variables service and passing the value to Compare. Compare chooses a
 * numeric or text comparison and leaves ordering to Holds. Any InvalidOperationException raised
 * during the walk becomes a failed result rather than an exception, and Validate checks the tree's
 * shape without evaluating anything.
 */
using System.Globalization;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.PanelPro.Automation;

namespace NorraTia.Infrastructure.Services.PanelPro;

/// <summary>
/// Evaluates an automation rule's condition tree against the layout's variables
/// (<see cref="IVariablesAndMacrosService"/>: private, global and ctx.* context values).
/// A Compare node compares a variable with a value, numerically when both read as numbers
/// (invariant culture) and otherwise as text ignoring case; "And"/"Or"/"Not" combine children.
/// </summary>
public class AutomationExpressionEvaluator : IAutomationExpressionEvaluator
{
    private readonly IVariablesAndMacrosService _variables;

    public AutomationExpressionEvaluator(IVariablesAndMacrosService variables)
    {
        _variables = variables;
    }

    /// <inheritdoc />
    public Task<Result<bool>> EvaluateAsync(ExpressionNode expression, Guid layoutId, CancellationToken ct = default)
    {
        // Everything runs synchronously, so the tasks returned are already complete.
        ct.ThrowIfCancellationRequested();
        // The ctx.* values (trains, blocks, time) are taken from the simulation as it stands now.
        _variables.RefreshContextVariables(layoutId);
        try
        {
            // Only InvalidOperationException is turned into a failure; other exceptions from the
            // variables service propagate to the caller.
            return Task.FromResult(Result<bool>.Success(Evaluate(expression, layoutId)));
        }
        catch (InvalidOperationException ex)
        {
            return Task.FromResult(Result<bool>.Failure(ex.Message));
        }
    }

    /// <inheritdoc />
    public Result<List<string>> Validate(ExpressionNode expression)
    {
        var errors = new List<string>();
        Validate(expression, "root", errors);
        return Result<List<string>>.Success(errors);
    }

    /// <summary>
    /// And stops at its first false child and Or at its first true one, so later children are never
    /// resolved. An empty And is true and an empty Or is false. Not throws
    /// InvalidOperationException from Single unless it has exactly one child, and EvaluateAsync
    /// reports that as a failure.
    /// </summary>
    private bool Evaluate(ExpressionNode node, Guid layoutId) => node.Type.ToLowerInvariant() switch
    {
        "compare" => Compare(_variables.ResolveVariable(layoutId, node.Variable
            ?? throw new InvalidOperationException("Compare needs a variable")), node),
        "and" => node.Children.All(c => Evaluate(c, layoutId)),
        "or" => node.Children.Any(c => Evaluate(c, layoutId)),
        "not" => !Evaluate(node.Children.Single(), layoutId),
        _ => throw new InvalidOperationException($"Unknown expression type '{node.Type}'")
    };

    private static bool Compare(object? actual, ExpressionNode node)
    {
        // Invariant formatting renders a numeric value such as 2.5 as "2.5" in every culture, so
        // it parses back below. A bool is not IFormattable and gives "True", which equals a value
        // of "true" because case is ignored.
        var actualText = actual switch
        {
            null => null,
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => actual.ToString()
        };

        // Example: a variable holding 10, compared with Value "9.5" by GreaterThan, parses on both
        // sides and yields true. Compared as text, "10" would sort before "9.5".
        if (TryNumber(actualText, out var left) && TryNumber(node.Value, out var right))
            return Holds(node.Operator, left.CompareTo(right));

        if (node.Operator is CompareOperator.Equal or CompareOperator.NotEqual)
        {
            // An unset variable equals only an empty value.
            var equal = string.Equals(actualText ?? string.Empty, node.Value ?? string.Empty, StringComparison.OrdinalIgnoreCase);
            return node.Operator == CompareOperator.Equal ? equal : !equal;
        }

        // Ordering needs numbers on both sides: anything else is a failed evaluation, not false.
        throw new InvalidOperationException(
            $"Cannot compare '{node.Variable}' ({actualText ?? "unset"}) with '{node.Value}' by {node.Operator}: both must be numbers");
    }

    /// <summary>
    /// Only the sign of CompareTo's result matters here.
    /// </summary>
    private static bool Holds(CompareOperator op, int order) => op switch
    {
        CompareOperator.Equal => order == 0,
        CompareOperator.NotEqual => order != 0,
        CompareOperator.GreaterThan => order > 0,
        CompareOperator.LessThan => order < 0,
        CompareOperator.GreaterThanOrEqual => order >= 0,
        CompareOperator.LessThanOrEqual => order <= 0,
        _ => throw new InvalidOperationException($"Unknown operator {op}")
    };

    private static bool TryNumber(string? text, out double number) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number);

    private static void Validate(ExpressionNode node, string path, List<string> errors)
    {
        switch (node.Type.ToLowerInvariant())
        {
            case "compare":
                if (string.IsNullOrWhiteSpace(node.Variable))
                    errors.Add($"{path}: Compare needs a variable");
                // An operator value cast from an int outside the enum is reported by its number.
                if (!Enum.IsDefined(node.Operator))
                    errors.Add($"{path}: unknown operator {(int)node.Operator}");
                break;
            case "and":
            case "or":
                if (node.Children.Count == 0)
                    errors.Add($"{path}: {node.Type} needs at least one condition");
                break;
            case "not":
                if (node.Children.Count != 1)
                    errors.Add($"{path}: Not needs exactly one condition");
                break;
            default:
                errors.Add($"{path}: unknown expression type '{node.Type}'");
                // Returning here leaves the children of an unknown node unchecked.
                return;
        }

        // Compare nodes have their children checked too, although Evaluate never looks at them.
        for (var i = 0; i < node.Children.Count; i++)
            Validate(node.Children[i], $"{path}.{i}", errors);
    }
}
