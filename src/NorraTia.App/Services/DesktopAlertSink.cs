namespace NorraTia.App.Services;

using System;
using System.Collections.Generic;

/// <summary>
/// Default <see cref="IDesktopAlertSink"/> — the desk alert surface. The desk shows a
/// <b>single current flag</b> per message — a repeated post (e.g. many throw-backs in one burst)
/// refreshes that one line rather than stacking identical copies; only a different message
/// arriving stacks above the older ones (<see cref="Publish"/>).
/// </summary>
public sealed class DesktopAlertSink : IDesktopAlertSink
{
    private readonly object _gate = new();
    private readonly List<TrayNotification> _active = new();

    public IReadOnlyList<TrayNotification> Active
    {
        // Returns a copy taken under the lock, so callers can enumerate it while another thread
        // publishes or clears.
        get { lock (_gate) { return _active.ToArray(); } }
    }

    public event EventHandler? Changed;

    public void Publish(TrayNotification notification)
    {
        ArgumentNullException.ThrowIfNull(notification);
        lock (_gate)
        {
            // A repeat of the same post (same severity + text) collapses onto the single current
            // flag — the old copy is discarded and the new one goes on top, so the desk shows ONE
            // flag rather than a stack of identical lines. Only a *different* incoming alert
            // stacks above the older ones.
            _active.RemoveAll(n => n.Severity == notification.Severity && n.Text == notification.Text);
            // Index 0 holds the newest alert, so Active is ordered newest first.
            _active.Insert(0, notification);
        }
        // Raised after the lock is released, so handlers never run while holding the gate; it
        // fires on every publish, even a collapsed repeat.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Clear()
    {
        bool had;
        lock (_gate) { had = _active.Count > 0; _active.Clear(); }
        // Clearing an already empty list raises no Changed event.
        if (had) Changed?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>Outcome of an “Apply Settings” engine restart, for the terminal confirmation line.</summary>
/// <param name="Outcome">How the restart ended.</param>
/// <param name="Detail">Optional detail text for the outcome.</param>
public sealed record EngineRestartResult(EngineRestartOutcome Outcome, string? Detail = null)
{
    public static EngineRestartResult Restarted(string? detail = null) => new(EngineRestartOutcome.Restarted, detail);
    public static EngineRestartResult NoEngine(string? detail = null) => new(EngineRestartOutcome.NoEngine, detail);
    public static EngineRestartResult Failed(string? detail = null) => new(EngineRestartOutcome.Failed, detail);
}
