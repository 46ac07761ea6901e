namespace NorraTia.Application.Rules.Parsing;

/// <summary>
/// Base contract for every node in a parsed rule-expression AST.
/// </summary>
/// <remarks>
/// Each concrete node (<see cref="LiteralNode"/>, <see cref="PropertyAccessNode"/>,
/// <see cref="CollectionOpNode"/>, ...) carries its own structured data — there is no generic
/// "children" collection on the base. This keeps a static type check on every node access:
/// nodes are dispatched via pattern matching (<c>node switch { LiteralNode n => ..., }</c>)
/// rather than a visitor, so the tree-builder and the evaluator each read exactly the fields
/// they need without casting through an untyped list.
/// </remarks>
public abstract class ExpressionNode
{
}

/// <summary>A literal value: bool, number, or string.</summary>
public sealed class LiteralNode : ExpressionNode
{
    /// <summary>
    /// CLR value of the literal — <see cref="bool"/>, <see cref="int"/>, <see cref="double"/>,
    /// or <see cref="string"/> depending on <see cref="LiteralType"/>.
    /// </summary>
    public object Value { get; init; }
    /// <summary>
    /// Tells the evaluator which CLR type to expect when reading Value.
    /// </summary>
    public LiteralType LiteralType { get; init; }
}

/// <summary>
/// A bare-identifier reference resolved at evaluation time against the current
/// <see cref="RuleResolutionContext"/>. Supports both flat names (<c>gap_mm</c>) and dotted
/// paths (<c>element.material.type</c>) — the evaluator handles each segment.
/// </summary>
public sealed class PropertyAccessNode : ExpressionNode
{
    /// <summary>Dotted path, e.g. <c>{"element", "is_turnout"}</c>.</summary>
    public IReadOnlyList<string> PathSegments { get; init; } = Array.Empty<string>();

    /// <summary>Convenience: the path joined with dots, for diagnostics.</summary>
    public string FullPath => string.Join(".", PathSegments);
}

/// <summary>Arithmetic, comparison, or logical binary operator over two sub-expressions.</summary>
public sealed class BinaryOpNode : ExpressionNode
{
    /// <summary>
    /// Operand types are not enforced by the node; the evaluator decides how to coerce them.
    /// </summary>
    public ExpressionNode Left { get; init; }
    public BinaryOperator Operator { get; init; }
    public ExpressionNode Right { get; init; }
}

/// <summary>
/// Unary operator: logical NOT or numeric negation. Evaluated as bool for
/// <see cref="UnaryOperator.Not"/> and double for <see cref="UnaryOperator.Negate"/>.
/// </summary>
public sealed class UnaryOpNode : ExpressionNode
{
    /// <summary>
    /// Not expects a bool result and Negate a double, so the operand must be coercible to that
    /// type.
    /// </summary>
    public UnaryOperator Operator { get; init; }
    public ExpressionNode Operand { get; init; }
}

/// <summary>Comparison producing a boolean (<c>&lt;</c>, <c>&lt;=</c>, <c>==</c>, ...).</summary>
/// <remarks>
/// Separated from <see cref="BinaryOpNode"/> so the evaluator's bool/double coercion rules can
/// dispatch on the comparator AST shape directly, rather than checking the operator at runtime.
/// </remarks>
public sealed class ComparisonNode : ExpressionNode
{
    /// <summary>
    /// Kept apart from BinaryOpNode so evaluation can pick comparison coercion from the node type
    /// alone.
    /// </summary>
    public ExpressionNode Left { get; init; }
    public ComparisonOperator Operator { get; init; }
    public ExpressionNode Right { get; init; }
}

/// <summary>
/// A function call: the built-in <c>distance_to(path)</c> / <c>self</c>, or a named rule
/// reference resolved via the resolver registry.
/// </summary>
public sealed class FunctionCallNode : ExpressionNode
{
    /// <summary>
    /// Defaults to empty rather than null, so callers can compare the name without a null check.
    /// </summary>
    public string FunctionName { get; init; } = string.Empty;
    /// <summary>
    /// An empty list means a call with no arguments, not a missing argument list.
    /// </summary>
    public IReadOnlyList<ExpressionNode> Arguments { get; init; } = Array.Empty<ExpressionNode>();
}

/// <summary>
/// A collection quantifier: <c>exists(source, predicate)</c>, <c>all(...)</c>, <c>count(...)</c>.
/// The first argument is an <see cref="ExpressionNode"/> that evaluates to a collection of
/// values; the second is a predicate evaluated once per element.
/// </summary>
public sealed class CollectionOpNode : ExpressionNode
{
    /// <summary>
    /// Exists, all and count share this one shape; only the operator changes how per-element
    /// results are combined.
    /// </summary>
    public CollectionOperator Operator { get; init; }
    public ExpressionNode Source { get; init; }
    /// <summary>
    /// Evaluated once for each element of Source, with IteratorName bound to that element.
    /// </summary>
    public ExpressionNode Predicate { get; init; }

    /// <summary>
    /// Name of the implicit iteration variable accessible inside
    /// <see cref="Predicate"/>. Carrying it on the node makes the inner binding statically
    /// discoverable for syntax highlighting and editor hinting without re-parsing.
    /// </summary>
    public string IteratorName { get; init; } = string.Empty;
}

/// <summary>Set-membership test: <c>left in [list]</c> or <c>list contains item</c>.</summary>
public sealed class MembershipNode : ExpressionNode
{
    /// <summary>
    /// In and contains share this node; Operator decides which side is the collection.
    /// </summary>
    public ExpressionNode Value { get; init; }
    public MembershipOperator Operator { get; init; }
    /// <summary>
    /// Any expression that yields a collection, not only a ListNode.
    /// </summary>
    public ExpressionNode Collection { get; init; }
}

/// <summary>An inline list literal: <c>[Wood, Concrete, Steel]</c>.</summary>
public sealed class ListNode : ExpressionNode
{
    /// <summary>
    /// Elements are arbitrary expressions, evaluated when the list is used, not fixed values.
    /// </summary>
    public IReadOnlyList<ExpressionNode> Elements { get; init; } = Array.Empty<ExpressionNode>();
}
