namespace NorraTia.Application.Services.Signaling;

/// <summary>
/// Evaluates a logic group of signal conditions: all of them (AND) or any of them (OR).
/// </summary>
public sealed class LogicGroupEvaluator
{
    public bool Evaluate(bool requireAll, IEnumerable<bool> conditions) =>
        requireAll ? conditions.All(c => c) : conditions.Any(c => c);
}
