using System.Collections.Concurrent;

namespace NorraTia.Application.CausalRules.BehaviorTree;
/// <summary>
/// In-process working-memory store. Backed by a <see cref="ConcurrentDictionary{TKey,TValue}"/>
/// so a sim-tick can read while a sensor-arrival writes without locking. Paths are plain
/// string keys (e.g., <c>Layout/Cold-4/Storage</c>), compared ordinally.
/// Substantive enough for the BT-evaluator unit tests and the local dev tick.
/// </summary>
public sealed class InMemoryWorldState : IWorldState
{
    private readonly ConcurrentDictionary<string, object?> _store = new(StringComparer.Ordinal);

    /// <summary>
    /// A missing path and a path explicitly written as null both read as null, so callers cannot
    /// tell them apart.
    /// </summary>
    public object? Read(string path)
        => _store.TryGetValue(path, out var value) ? value : null;

    /// <summary>
    /// Last write wins; the indexer overwrites without checking the previous value.
    /// </summary>
    public void Write(string path, object? value)
        => _store[path] = value;
}
