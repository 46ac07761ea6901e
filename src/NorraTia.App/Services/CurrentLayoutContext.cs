namespace NorraTia.App.Services;

/// <summary>The production <see cref="ICurrentLayoutContext"/>: plain in-memory
/// UI state holding the selected <see cref="LayoutSelection"/> and raising
/// <see cref="Changed"/> on an actual change.
///
/// <para>Selection is intentionally <i>ephemeral this session</i> — no profile
/// persistence and no picker dialog yet (the cloud-less stage), so
/// <see cref="HasSelection"/> stays <c>false</c> and every consumer folds back to
/// its deterministic default. Profile-scoped persistence (<c>%APPDATA%</c>,
/// invariant #30) lands with the real switcher; until then this holds the value
/// for the session's lifetime only. Registered <c>AddSingleton</c> by the host,
/// NOT by any window.</para></summary>
public sealed class CurrentLayoutContext : ICurrentLayoutContext
{
    /// <inheritdoc />
    public LayoutSelection? Current { get; private set; }

    /// <inheritdoc />
    public bool HasSelection => Current is not null;

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <inheritdoc />
    public void Select(Guid layoutId, string layoutName)
    {
        // Current is assigned before Changed fires, so listeners re-resolving against Current see
        // the new selection.
        Current = new LayoutSelection(layoutId, layoutName);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public void Clear()
    {
        // Clearing an already-empty selection returns early, so listeners get no Changed for a
        // no-op.
        if (Current is null) return;
        Current = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
