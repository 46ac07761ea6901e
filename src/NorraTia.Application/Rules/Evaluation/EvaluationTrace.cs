namespace NorraTia.Application.Rules.Evaluation;

/// <summary>
/// Optional step-by-step record of one rule evaluation.
/// </summary>
public sealed class EvaluationTrace
{
    /// <summary>
    /// Appended in evaluation order, one entry per visited node.
    /// </summary>
    public List<TraceEntry> Entries { get; init; } = new();

    /// <summary>
    /// The outcome of the top-level node, null if it had none to report.
    /// </summary>
    public object? FinalResult { get; set; }
}

/// <summary>
/// One evaluated node; Result and Error are set independently.
/// </summary>
public sealed class TraceEntry
{
    /// <summary>
    /// The operator/function name for a non-leaf node, or the literal's
    /// own value for a leaf.
    /// </summary>
    public string NodeDescription { get; init; } = string.Empty;

    /// <summary>
    /// The node's value.
    /// </summary>
    public object? Result { get; init; }

    /// <summary>
    /// The error reported for this node, if any.
    /// </summary>
    public string? Error { get; init; }
}
