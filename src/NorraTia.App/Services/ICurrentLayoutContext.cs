namespace NorraTia.App.Services;

/// <summary>A selected slave layout — the single seam every CTC/authoring flow
/// resolves its target layout through. See <see cref="ICurrentLayoutContext"/>.</summary>
public sealed record LayoutSelection(Guid LayoutId, string LayoutName);

/// <summary>The single seam every CTC/authoring flow resolves its target layout
/// through.
///
/// <para>This exists because the station editor and future CTC/layout flows
/// previously hardcoded a reference layout name; that string is a
/// deterministic reference-layout seed Id, not a legal product premise (target
/// LIVE state has ZERO named layouts). Every multi-layout call site resolves the
/// target HERE instead of re-spelling a layout name — the topology's
/// active-layout precedent. Later CTC work extends this seam with
/// per-window CTC-mode state rather than growing a second layout picker.</para>
///
/// <para><b>Selection is UI-ONLY state</b>: a current-selection under a user
/// profile's <c>%APPDATA%</c>, never a machine-global pointer (invariant #30).
/// Registered <c>AddSingleton</c> and owned by the host, NEVER by any one
/// window — see the desktop.server-contract testing note about lifetime.</para>
///
/// <para>Selection is a <i>seam</i> reserved ahead of its UI (no profile persistence,
/// no picker dialog yet): until wired, <see cref="HasSelection"/> is false and
/// therefore every existing caller folds straight back to its deterministic
/// default — identical behavior to before the seam. Nothing real breaks without
/// cloud, and real multi-layout login wires through cleanly later.</para></summary>
public interface ICurrentLayoutContext
{
    /// <summary>The selected layout, or <c>null</c> when none is selected (the
    /// pre-sync/no-layout reality — callers then use their deterministic default).</summary>
    LayoutSelection? Current { get; }

    /// <summary><c>true</c> when a layout is selected.</summary>
    bool HasSelection { get; }

    /// <summary>Raised when the selected layout changes; listeners (the
    /// Layout-View dropdown, the panel's active-layout sync) re-resolve against
    /// <see cref="Current"/> so every open window stays in step.</summary>
    event EventHandler Changed;

    /// <summary>Select a layout by id + real name and notify listeners.</summary>
    void Select(Guid layoutId, string layoutName);

    /// <summary>Clear the selection back to the no-layout/default state.</summary>
    void Clear();
}
