/*
 * Tree-shaped condition model. Each node has a ConditionType and leaf fields for blocks, trains,
 * variables, signals, times or functions. Children hold the operands of And, Or and Not.
 */
namespace NorraTia.Application.Interfaces;

/// <summary>
/// Condition expression for conditional operations
/// </summary>
public class ConditionExpression
{
        public ConditionType Type { get; init; }
        public string BlockId { get; init; }
        public Guid? TrainId { get; init; }
        public string VariableName { get; init; }
        public ComparisonOperator Operator { get; init; }
        public object Value { get; init; }
        public object Value2 { get; init; } // For Between operator
        public TimeSpan? TimeValue { get; init; }
        public Guid? SignalId { get; init; }
        public int? FunctionNumber { get; init; }
        public TrainDescription TrainDescription { get; init; }

        /// <summary>
        /// Child conditions for And/Or/Not
        /// </summary>
        public List<ConditionExpression> Children { get; init; } = new();

        /// <summary>
        /// Expression-bodied, so every read builds a new instance, and callers never share or
        /// mutate one constant.
        /// </summary>
        public static ConditionExpression AlwaysTrue => new() { Type = ConditionType.True };
        public static ConditionExpression AlwaysFalse => new() { Type = ConditionType.False };

        /// <summary>
        /// Copies the params array into a new list. Calling it with no arguments yields an And node
        /// with zero children.
        /// </summary>
        public static ConditionExpression And(params ConditionExpression[] children)
            => new() { Type = ConditionType.And, Children = children.ToList() };

        public static ConditionExpression Or(params ConditionExpression[] children)
            => new() { Type = ConditionType.Or, Children = children.ToList() };

        /// <summary>
        /// A collection initializer adds the child to the default list instead of replacing the
        /// list.
        /// </summary>
        public static ConditionExpression Not(ConditionExpression child)
            => new() { Type = ConditionType.Not, Children = { child } };
}
