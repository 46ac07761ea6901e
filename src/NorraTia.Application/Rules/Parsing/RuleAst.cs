namespace NorraTia.Application.Rules.Parsing;

#region Base Node

/// <summary>
/// Base class for all AST nodes
/// </summary>
public abstract class AstNode
{
    /// <summary>
    /// Source location for error reporting
    /// </summary>
    public int SourceLine { get; set; }
    /// <summary>
    /// Line and column together locate the node in the rule text, for use in error messages.
    /// </summary>
    public int SourceColumn { get; set; }
}

#endregion

#region Expression Nodes

// ComparisonNode, PropertyAccessNode, FunctionCallNode, LiteralNode and ListNode stand once, in
// ExpressionNode.cs, which the parser and evaluator build on.

/// <summary>
/// Binary logical operation (AND, OR)
/// </summary>
public class BinaryOperationNode : AstNode
{
    /// <summary>
    /// Despite the summary, BinaryOperator also covers arithmetic operators as well as AND and OR.
    /// </summary>
    public required AstNode Left { get; init; }
    public required BinaryOperator Operator { get; init; }
    public required AstNode Right { get; init; }
}

/// <summary>
/// Membership test (IN, CONTAINS)
/// </summary>
public class MembershipTestNode : AstNode
{
    /// <summary>
    /// With In the element is tested against the collection; with Contains the collection is tested
    /// for the element.
    /// </summary>
    public required AstNode Element { get; init; }
    public required MembershipOperator Operator { get; init; }
    public required AstNode Collection { get; init; }
}

/// <summary>
/// Unary operation (NOT, -)
/// </summary>
public class UnaryOperationNode : AstNode
{
    public required UnaryOperator Operator { get; init; }
    public required AstNode Operand { get; init; }
}

/// <summary>
/// Parenthesized expression for grouping
/// </summary>
public class ParenthesizedNode : AstNode
{
    /// <summary>
    /// This wrapper keeps the grouping from the source text.
    /// </summary>
    public required AstNode Expression { get; init; }
}

/// <summary>
/// Collection operation (Any, All, None, Count)
/// </summary>
public class CollectionOperationNode : AstNode
{
    /// <summary>
    /// Source collection expression (e.g., RailLink.Children, Track.Ports)
    /// </summary>
    public required AstNode Source { get; init; }

    /// <summary>
    /// Collection operation type
    /// </summary>
    public required CollectionOperator Operator { get; init; }

    /// <summary>
    /// Predicate expression for filtering (null for operations without filter)
    /// </summary>
    public AstNode? Predicate { get; init; }
}

#endregion

#region Enums

/// <summary>
/// Binary logical operators
/// </summary>
public enum BinaryOperator
{
    /// <summary>
    /// Members carry no explicit values; And is 0.
    /// </summary>
    And,
    Or,
    Add,
    Subtract,
    Multiply,
    Divide,
    Modulo
}

/// <summary>
/// Comparison operators
/// </summary>
public enum ComparisonOperator
{
    Equal,              // ==
    NotEqual,           // !=
    GreaterThan,        // >
    GreaterThanOrEqual, // >=
    LessThan,           // <
    LessThanOrEqual     // <=
}

/// <summary>
/// Membership operators
/// </summary>
public enum MembershipOperator
{
    In,         // IN
    Contains    // CONTAINS
}

/// <summary>
/// Unary operators
/// </summary>
public enum UnaryOperator
{
    Not,        // NOT
    Negate      // -
}

/// <summary>
/// Literal value types
/// </summary>
public enum LiteralType
{
    Integer,
    Decimal,
    String,
    Boolean,
    Null
}

/// <summary>
/// Collection operators for filtering/quantifying
/// </summary>
public enum CollectionOperator
{
    /// <summary>
    /// Any over an empty collection is false, All is true and None is true.
    /// </summary>
    Any,        // At least one element matches predicate
    All,        // All elements match predicate
    None,       // No elements match predicate
    Count       // Count of elements (optionally filtered)
}

#endregion
