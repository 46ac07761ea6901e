/*
 * Walks a parsed expression tree recursively and returns a loosely typed value. It handles
 * literals, dotted property lookups through the context, comparisons, arithmetic and boolean
 * operators, built-in function calls, any/all/none/count over named collections, and membership
 * tests. Values are coerced on the fly, IsTruthy for boolean positions and ToDecimal for numeric
 * ones, so mismatched types mostly give a result rather than an exception. Collection operators
 * evaluate their predicate in a child context in which the iterator name is bound to each element.
 * EvaluateWithTrace records a single entry for the root node, and turns an exception into a null
 * result plus its message.
 */
using NorraTia.Application.Rules.Parsing;

namespace NorraTia.Application.Rules.Evaluation;

public sealed class ExpressionEvaluator
{
    /// <summary>
    /// Caps the elements visited per collection operator; past the cap the fallback result applies.
    /// For example, Any over 1500 elements where only the 1200th matches returns false.
    /// </summary>
    private const int MaxCollectionIterations = 1000;
    
    /// <summary>
    /// Exceptions from the context or from built-in functions propagate from here, unlike
    /// EvaluateWithTrace.
    /// </summary>
    public object? Evaluate(ExpressionNode node, RuleEvaluationContext context)
    {
        return EvalNode(node, context);
    }
    
    public EvaluationTrace EvaluateWithTrace(ExpressionNode node, RuleEvaluationContext context)
    {
        var trace = new EvaluationTrace();
        trace.FinalResult = EvalNodeTraced(node, context, trace);
        return trace;
    }
    
    private object? EvalNode(ExpressionNode node, RuleEvaluationContext context)
    {
        // Node types not listed here evaluate to null. A ListNode becomes a List, which the
        // membership checks accept as an IList.
        return node switch
        {
            LiteralNode lit => lit.Value,
            PropertyAccessNode prop => context.ResolveProperty(prop.FullPath),
            ComparisonNode cmp => EvalComparison(cmp, context),
            BinaryOpNode bin => EvalBinary(bin, context),
            UnaryOpNode un => EvalUnary(un, context),
            FunctionCallNode fn => EvalFunction(fn, context),
            CollectionOpNode co => EvalCollection(co, context),
            MembershipNode mem => EvalMembership(mem, context),
            ListNode list => list.Elements.Select(e => EvalNode(e, context)).ToList(),
            _ => null
        };
    }
    
    /// <summary>
    /// Only the node passed in gets a trace entry; its children are evaluated untraced through
    /// EvalNode.
    /// </summary>
    private object? EvalNodeTraced(ExpressionNode node, RuleEvaluationContext context, EvaluationTrace trace)
    {
        try
        {
            var result = EvalNode(node, context);
            trace.Entries.Add(new TraceEntry { NodeDescription = DescribeNode(node), Result = result });
            return result;
        }
        catch (Exception ex)
        {
            trace.Entries.Add(new TraceEntry { NodeDescription = DescribeNode(node), Error = ex.Message });
            return null;
        }
    }
    
    private bool EvalComparison(ComparisonNode node, RuleEvaluationContext context)
    {
        var left = EvalNode(node.Left, context);
        var right = EvalNode(node.Right, context);
        
        // Null handling
        if (left is null || right is null)
        {
            // With a null side, Equal holds only when both sides are null and NotEqual when either
            // is, while every ordering operator is false (null < 5 is false).
            return node.Operator switch
            {
                ComparisonOperator.Equal => left is null && right is null,
                ComparisonOperator.NotEqual => left is not null || right is not null,
                _ => false
            };
        }
        
        // String comparison
        if (left is string ls && right is string rs)
        {
            // Ordinal and case-insensitive, so "abc" equals "ABC". Since ordering is by
            // characters, "10" < "9" when both operands are strings.
            var cmp = string.Compare(ls, rs, StringComparison.OrdinalIgnoreCase);
            return node.Operator switch
            {
                ComparisonOperator.Equal => cmp == 0,
                ComparisonOperator.NotEqual => cmp != 0,
                ComparisonOperator.GreaterThan => cmp > 0,
                ComparisonOperator.GreaterThanOrEqual => cmp >= 0,
                ComparisonOperator.LessThan => cmp < 0,
                ComparisonOperator.LessThanOrEqual => cmp <= 0,
                _ => false
            };
        }
        
        // Numeric comparison
        var l = ToDecimal(left);
        var r = ToDecimal(right);
        
        // Reached for any mix that is not two strings. For example, "10" > 9 converts to 10 > 9
        // and is true, and true == 1 holds because a bool becomes 1.
        return node.Operator switch
        {
            ComparisonOperator.Equal => l == r,
            ComparisonOperator.NotEqual => l != r,
            ComparisonOperator.GreaterThan => l > r,
            ComparisonOperator.GreaterThanOrEqual => l >= r,
            ComparisonOperator.LessThan => l < r,
            ComparisonOperator.LessThanOrEqual => l <= r,
            _ => false
        };
    }
    
    private object? EvalBinary(BinaryOpNode node, RuleEvaluationContext context)
    {
        // Short-circuit logic for boolean ops
        if (node.Operator == BinaryOperator.And)
        {
            var leftBool = IsTruthy(EvalNode(node.Left, context));
            // The right operand is not evaluated when the left is falsy, and the result is always
            // a bool.
            if (!leftBool) return false;
            return IsTruthy(EvalNode(node.Right, context));
        }
        
        if (node.Operator == BinaryOperator.Or)
        {
            var leftBool = IsTruthy(EvalNode(node.Left, context));
            // The right operand is skipped once the left is truthy.
            if (leftBool) return true;
            return IsTruthy(EvalNode(node.Right, context));
        }
        
        // Numeric ops
        var left = ToDecimal(EvalNode(node.Left, context));
        var right = ToDecimal(EvalNode(node.Right, context));
        
        // Results are decimals. Division or modulo by zero yields 0 instead of throwing, so 7 / 0
        // gives 0 while 7 % 2 gives 1.
        return node.Operator switch
        {
            BinaryOperator.Add => left + right,
            BinaryOperator.Subtract => left - right,
            BinaryOperator.Multiply => left * right,
            BinaryOperator.Divide => right != 0 ? left / right : 0,
            BinaryOperator.Modulo => right != 0 ? left % right : 0,
            _ => null
        };
    }
    
    private object? EvalUnary(UnaryOpNode node, RuleEvaluationContext context)
    {
        var operand = EvalNode(node.Operand, context);
        // Not always yields a bool and Negate a decimal.
        return node.Operator switch
        {
            UnaryOperator.Not => !IsTruthy(operand),
            UnaryOperator.Negate => -ToDecimal(operand),
            _ => null
        };
    }
    
    private object? EvalFunction(FunctionCallNode node, RuleEvaluationContext context)
    {
        // Every argument is evaluated eagerly, left to right, before the function is looked up.
        var args = node.Arguments.Select(a => EvalNode(a, context)).ToArray();
        return BuiltInFunctions.Invoke(node.FunctionName, args, context);
    }
    
    private object? EvalCollection(CollectionOpNode node, RuleEvaluationContext context)
    {
        // Resolve the collection source
        var source = ResolveCollectionSource(node.Source, context);
        // A null source (not a bare name, or a name that is not registered) gives Count 0 and
        // false for Any, All and None. An empty collection, by contrast, gives true for All and
        // None.
        if (source is null)
            return node.Operator == CollectionOperator.Count ? 0 : false;
        
        // Count ignores the predicate and the iteration cap.
        if (node.Operator == CollectionOperator.Count)
            return source.Count;
        
        var iterations = 0;
        foreach (var element in source)
        {
            // The counter is incremented before the check, so exactly 1000 elements are evaluated
            // at most.
            if (++iterations > MaxCollectionIterations) break;
            
            // Create child context with iterator binding; it sees every element, collection and
            // outer iterator of the parent.
            var childContext = context.CreateChild();
            // Registered after the parent's elements, so an iterator named like one of them shadows
            // the parent element.
            childContext.RegisterElement(node.IteratorName, element);
            
            var predicateResult = IsTruthy(EvalNode(node.Predicate, childContext));
            
            // Only a deciding result exits early; any other element lets the loop continue.
            switch (node.Operator)
            {
                case CollectionOperator.Any when predicateResult:
                    return true;
                case CollectionOperator.None when predicateResult:
                    return false;
                case CollectionOperator.All when !predicateResult:
                    return false;
            }
        }
        
        // Reached without an early exit. With no deciding element, Any is false while All and None
        // are true.
        return node.Operator switch
        {
            CollectionOperator.Any => false,
            CollectionOperator.All => true,
            CollectionOperator.None => true,
            _ => false
        };
    }
    
    private object? EvalMembership(MembershipNode node, RuleEvaluationContext context)
    {
        if (node.Operator == MembershipOperator.Contains)
        {
            var collection = EvalNode(node.Value, context);
            var item = EvalNode(node.Collection, context);
            if (collection is System.Collections.IList list)
                return list.Cast<object>().Any(x => Equals(x?.ToString(), item?.ToString()));
            if (collection is string str && item is string sub)
                return str.Contains(sub, StringComparison.OrdinalIgnoreCase);
            return false;
        }
        
        // InList
        var value = EvalNode(node.Value, context);
        var collectionVal = EvalNode(node.Collection, context);
        // Uses the same ToString matching as above. A collection value that is not a list gives
        // false.
        if (collectionVal is System.Collections.IList il)
            return il.Cast<object>().Any(x => Equals(x?.ToString(), value?.ToString()));
        return false;
    }
    
    private static IReadOnlyList<NorraTia.Domain.RailCommand.Rules.IStatefulElement>? ResolveCollectionSource(
        ExpressionNode source, RuleEvaluationContext context)
    {
        // Only a single bare name such as "trains" resolves; a dotted path yields null.
        if (source is PropertyAccessNode { PathSegments.Count: 1 } pa)
            return context.ResolveCollection(pa.PathSegments[0]);
        return null;
    }
    
    /// <summary>
    /// Any other non-null value, such as a list or an element, is truthy.
    /// </summary>
    private static bool IsTruthy(object? value) => value switch
    {
        bool b => b,
        int i => i != 0,
        decimal d => d != 0,
        string s => !string.IsNullOrEmpty(s),
        null => false,
        _ => true
    };
    
    /// <summary>
    /// Other values go through decimal.TryParse on their string form. "3.5" becomes 3.5, while
    /// "abc" or null becomes 0.
    /// </summary>
    private static decimal ToDecimal(object? value) => value switch
    {
        int i => i,
        decimal d => d,
        long l => l,
        double d => (decimal)d,
        float f => (decimal)f,
        bool b => b ? 1 : 0,
        _ => decimal.TryParse(value?.ToString(), out var d) ? d : 0
    };
    
    /// <summary>
    /// Produces readable trace text, e.g. "train.speed GreaterThan 50", with enums shown by name.
    /// </summary>
    private static string DescribeNode(ExpressionNode node) => node switch
    {
        LiteralNode lit => lit.Value?.ToString() ?? "null",
        PropertyAccessNode pa => pa.FullPath,
        ComparisonNode cmp => $"{DescribeNode(cmp.Left)} {cmp.Operator} {DescribeNode(cmp.Right)}",
        BinaryOpNode bin => $"{DescribeNode(bin.Left)} {bin.Operator} {DescribeNode(bin.Right)}",
        FunctionCallNode fn => $"{fn.FunctionName}({fn.Arguments.Count} args)",
        _ => node.GetType().Name
    };
}
