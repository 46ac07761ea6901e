using System.Collections.ObjectModel;

namespace NorraTia.Application.RuleEngine;

/// <summary>
/// Represents downstream data supplied when a rule successfully evaluates.
/// </summary>
public sealed class RuleOutcome
{
    public string Name { get; init; } = string.Empty;
    public IReadOnlyDictionary<string, object?> Parameters { get; init; } = _emptyParameters;

    /// <summary>
    /// One empty read-only dictionary is shared by every outcome that sets no parameters.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, object?> _emptyParameters =
        new ReadOnlyDictionary<string, object?>(new Dictionary<string, object?>());

    /// <summary>
    /// A shared instance; its Parameters cannot be modified through the read-only wrapper.
    /// </summary>
    public static RuleOutcome Empty { get; } = new();
}
