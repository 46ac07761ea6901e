/*
 * Walks a parsed expression tree depth first and collects every error instead of stopping at the
 * first. It enforces size limits, checks the element type and property of each property path
 * against PropertyRegistry, and checks each function name and argument count against
 * BuiltInFunctions. The node count is passed by ref so it totals the whole tree, while depth
 * travels by value along each branch.
 */
using NorraTia.Domain.RailCommand.Rules;

namespace NorraTia.Application.Rules.Parsing;
using NorraTia.Application.Rules.Evaluation;

/// <summary>
/// Validates expressions against the system's <see cref="PropertyRegistry"/> and
/// <see cref="BuiltInFunctions"/> set. Catches type errors at save time so they don't
/// need to surface as silent false-returning evaluations.
/// </summary>
public sealed class ExpressionValidator
{
    /// <summary>
    /// The root is depth 0, so a node at depth 11 is rejected and its children are not visited.
    /// Nodes are counted in visit order, so from the 51st node on, each visited node adds its own
    /// error and skips its children.
    /// </summary>
    private const int MaxDepth = 10;
    private const int MaxNodes = 50;

    /// <summary>
    /// Validates an AST node tree. Returns a <see cref="ValidationResult"/> listing any errors.
    /// </summary>
    public ValidationResult Validate(ExpressionNode node)
    {
        var errors = new List<ValidationError>();
        int nodeCount = 0;
        ValidateNode(node, errors, ref nodeCount, depth: 0);
        return new ValidationResult(errors);
    }

    private void ValidateNode(ExpressionNode node, List<ValidationError> errors, ref int nodeCount, int depth)
    {
        // Counting happens before the checks, so a node rejected for depth still adds to the
        // total.
        nodeCount++;

        if (depth > MaxDepth)
        {
            errors.Add(new ValidationError($"Expression exceeds maximum depth of {MaxDepth}"));
            return;
        }
        if (nodeCount > MaxNodes)
        {
            errors.Add(new ValidationError($"Expression exceeds maximum complexity of {MaxNodes} nodes"));
            return;
        }

        switch (node)
        {
            case LiteralNode:
                break;

            case PropertyAccessNode prop:
                // Property paths are leaves, so nothing below them is visited.
                ValidatePropertyAccess(prop, errors);
                break;

            case ComparisonNode cmp:
                ValidateNode(cmp.Left, errors, ref nodeCount, depth + 1);
                ValidateNode(cmp.Right, errors, ref nodeCount, depth + 1);
                break;

            case BinaryOpNode bin:
                ValidateNode(bin.Left, errors, ref nodeCount, depth + 1);
                ValidateNode(bin.Right, errors, ref nodeCount, depth + 1);
                break;

            case UnaryOpNode un:
                ValidateNode(un.Operand, errors, ref nodeCount, depth + 1);
                break;

            case FunctionCallNode fn:
                // Arguments are still visited when the function name is unknown, so errors inside
                // them are reported too.
                ValidateFunction(fn, errors);
                foreach (var arg in fn.Arguments)
                {
                    ValidateNode(arg, errors, ref nodeCount, depth + 1);
                }
                break;

            case CollectionOpNode coll:
                ValidateNode(coll.Source, errors, ref nodeCount, depth + 1);
                // COUNT operations carry a null Predicate, so only their source is checked.
                if (coll.Predicate is not null)
                {
                    ValidateNode(coll.Predicate, errors, ref nodeCount, depth + 1);
                }
                break;

            case MembershipNode mem:
                ValidateNode(mem.Value, errors, ref nodeCount, depth + 1);
                ValidateNode(mem.Collection, errors, ref nodeCount, depth + 1);
                break;

            case ListNode list:
                foreach (var el in list.Elements)
                {
                    ValidateNode(el, errors, ref nodeCount, depth + 1);
                }
                break;
        }
    }

    private static void ValidatePropertyAccess(PropertyAccessNode prop, List<ValidationError> errors)
    {
        // Paths of fewer than two segments are accepted without any registry lookup.
        if (prop.PathSegments.Count < 2)
        {
            return;
        }

        string elementName = prop.PathSegments[0];
        string propertyName = prop.PathSegments[1];

        // Element names match ignoring case, while the property name goes to the registry exactly
        // as written.
        var elementType = elementName.ToLowerInvariant() switch
        {
            "block"   => ElementType.Block,
            "train"   => ElementType.Train,
            "signal"  => ElementType.Signal,
            "turnout" => ElementType.Turnout,
            "session" => ElementType.Session,
            "route"   => ElementType.Route,
            "sensor"  => ElementType.Sensor,
            _         => (ElementType?)null
        };

        if (elementType is null)
        {
            errors.Add(new ValidationError($"Unknown element type: '{elementName}'"));
            return;
        }

        if (PropertyRegistry.GetProperty(elementType.Value, propertyName) is null)
        {
            // The message lists the registry's known properties for that element type to help the
            // author correct the name.
            errors.Add(new ValidationError(
                $"Unknown property '{propertyName}' on element type '{elementName}'. " +
                $"Known properties: {string.Join(", ", PropertyRegistry.GetProperties(elementType.Value).Select(p => p.Name))}"));
        }
    }

    private static void ValidateFunction(FunctionCallNode fn, List<ValidationError> errors)
    {
        if (!BuiltInFunctions.IsKnown(fn.FunctionName))
        {
            errors.Add(new ValidationError($"Unknown function: '{fn.FunctionName}'"));
            return;
        }

        int arity = BuiltInFunctions.GetArity(fn.FunctionName);
        // A negative arity skips the count check. With arity 2, a call with 3 arguments reports
        // "expects 2 argument(s) but got 3".
        if (arity >= 0 && fn.Arguments.Count != arity)
        {
            errors.Add(new ValidationError(
                $"Function '{fn.FunctionName}' expects {arity} argument(s) but got {fn.Arguments.Count}"));
        }
    }
}

/// <summary>Validation result for an expression.</summary>
public sealed class ValidationResult
{
    public IReadOnlyList<ValidationError> Errors { get; }
    /// <summary>
    /// Valid exactly when no errors were collected.
    /// </summary>
    public bool IsValid => Errors.Count == 0;

    public ValidationResult(List<ValidationError> errors)
    {
        Errors = errors;
    }
}

/// <summary>A single validation error.</summary>
public sealed class ValidationError
{
    public string Message { get; }

    public ValidationError(string message)
    {
        Message = message;
    }
}

/// <summary>Property metadata exposed to the UI and validator.</summary>
public sealed class PropertyDefinition
{
    public string Name { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    /// <summary>
    /// Properties default to read-only unless set otherwise at initialisation.
    /// </summary>
    public bool IsReadOnly { get; init; } = true;
    public string? EnumValues { get; init; }
}
