namespace NorraTia.Application.Interfaces;

/// <summary>
/// An operation in a sequence
/// </summary>
public class Operation
{
        /// <summary>
        /// Each operation gets a fresh Id when it is created, unless the initializer sets one.
        /// </summary>
        public Guid Id { get; init; } = Guid.NewGuid();
        public OperationType Type { get; init; }
        public string Label { get; init; }
        /// <summary>
        /// Parameters and Children are never null by default, so plain operations carry empty
        /// collections.
        /// </summary>
        public Dictionary<string, object> Parameters { get; init; } = new();

        /// <summary>
        /// Child operations for control flow operations
        /// </summary>
        public List<Operation> Children { get; init; } = new();

        /// <summary>
        /// Condition for conditional operations
        /// </summary>
        public ConditionExpression Condition { get; init; }

        // Common parameters shortcuts
        public string TargetBlockId { get; init; }
        /// <summary>
        /// These typed shortcuts sit alongside Parameters, and nothing here keeps the two in sync.
        /// </summary>
        public Guid? TargetTrainId { get; init; }
        public int? TargetSpeed { get; init; }
        public TimeSpan? Duration { get; init; }
        public int? LoopCount { get; init; }
        public float? Probability { get; init; }
        public string VariableName { get; init; }
        public object Value { get; init; }
}
