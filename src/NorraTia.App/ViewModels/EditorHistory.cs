using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>
/// One undoable editor step: how to redo/undo it on the canvas and on the server.
/// </summary>
public sealed record EditorOperation(
    string Label,
    System.Action ApplyScene,
    System.Action RevertScene,
    System.Func<ILayoutEditorWriter, Task> ApplyPersist,
    System.Func<ILayoutEditorWriter, Task> RevertPersist);

/// <summary>
/// Bounded undo/redo history of the active panel. Records made between
/// <see cref="BeginTransaction"/> and <see cref="CommitTransaction"/> become one step.
/// </summary>
public sealed class EditorHistory(int capacity)
{
    private readonly LinkedList<EditorOperation> _undo = new();
    private readonly Stack<EditorOperation> _redo = new();
    private List<EditorOperation>? _transaction;

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    public void Record(EditorOperation op)
    {
        // During a transaction the redo stack is left alone until the commit.
        if (_transaction is not null)
        {
            _transaction.Add(op);
            return;
        }

        _undo.AddLast(op);
        // The oldest step is dropped beyond capacity, e.g. with capacity 50 only the 50 newest
        // remain.
        if (_undo.Count > capacity) _undo.RemoveFirst();
        // A new step makes the undone steps unreachable, so redo is cleared.
        _redo.Clear();
    }

    /// <summary>
    /// Starting a transaction discards the steps of one still open.
    /// </summary>
    public void BeginTransaction() => _transaction = new List<EditorOperation>();

    public void CommitTransaction()
    {
        var ops = _transaction;
        _transaction = null;
        if (ops is null || ops.Count == 0) return;
        if (ops.Count == 1)
        {
            // A single step is recorded as itself and keeps its own label.
            Record(ops[0]);
            return;
        }

        // The copy is reversed once, so undo reverts the steps newest first.
        var reversed = Enumerable.Reverse(ops).ToList();
        // The label counts the steps under the first one's name, e.g. "3 × Move".
        Record(new EditorOperation(
            $"{ops.Count} × {ops[0].Label}",
            () => ops.ForEach(o => o.ApplyScene()),
            () => reversed.ForEach(o => o.RevertScene()),
            async w => { foreach (var o in ops) await o.ApplyPersist(w); },
            async w => { foreach (var o in reversed) await o.RevertPersist(w); }));
    }

    public EditorOperation? Undo()
    {
        if (_undo.Last is not { } node) return null;
        _undo.RemoveLast();
        // The step is only returned; the caller runs its revert actions.
        _redo.Push(node.Value);
        return node.Value;
    }

    public EditorOperation? Redo()
    {
        if (!_redo.TryPop(out var op)) return null;
        // Redo only returns what Undo removed, so no trim is needed.
        _undo.AddLast(op);
        return op;
    }

    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
        _transaction = null;
    }
}
