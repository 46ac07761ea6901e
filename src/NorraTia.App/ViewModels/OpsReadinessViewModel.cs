/*
 * Loads an operating-readiness report for the current layout and exposes its score, ready state,
 * blocking reason and rows for binding. The constructor captures the layout id and starts the
 * load, exposing that task as Ready, and Refresh reruns it. Fix sends an incomplete row to an
 * in-app screen or to its link, and OpsReadinessRow derives the badge and fix text for each item.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

public sealed partial class OpsReadinessViewModel : ViewModelBase
{
    private readonly IOpsReadinessCatalog? _catalog;
    private readonly ICurrentLayoutContext? _layoutContext;
    private readonly IExternalLinkLauncher? _launcher;
    private readonly Guid _layoutId;

    [ObservableProperty]
    private int _score;

    [ObservableProperty]
    private int _requiredScore = 60;

    [ObservableProperty]
    private string _scoreText = "—";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReadyBadge))]
    private bool _isReady;

    [ObservableProperty]
    private string? _blockingReason;

    [ObservableProperty]
    private string _status = "Evaluating operating readiness…";

    /// <summary>
    /// Raised by Fix when a row's action surface maps to an in-app screen.
    /// </summary>
    public event EventHandler<MainMenuAction>? NavigateRequested;

    /// <summary>
    /// With no catalog and no layout, the load only sets the select-a-layout status.
    /// </summary>
    public OpsReadinessViewModel()
        : this(null, null, null) { }

    public OpsReadinessViewModel(
        IOpsReadinessCatalog? catalog,
        ICurrentLayoutContext? layoutContext,
        IExternalLinkLauncher? launcher = null)
    {
        _catalog = catalog;
        _layoutContext = layoutContext;
        _launcher = launcher;

        var current = layoutContext?.Current;
        // Guid.Empty marks the absence of a layout and makes LoadAsync skip the catalog. The id is
        // read once here, so Refresh keeps evaluating the same layout.
        _layoutId = current?.LayoutId ?? Guid.Empty;
        LayoutName = current?.LayoutName;

        // LoadAsync runs synchronously up to its first await, so a missing catalog or layout sets
        // Status before the constructor returns.
        Ready = LoadAsync();
    }

    public string? LayoutName { get; }

    public System.Collections.ObjectModel.ObservableCollection<OpsReadinessRow> Items { get; } = new();

    /// <summary>Deferred load so the view paints before the service binds.</summary>
    public Task Ready { get; }

    public string ReadyBadge => IsReady ? "READY" : "NOT READY";

    [RelayCommand]
    private Task Refresh() => LoadAsync();

    [RelayCommand]
    private async Task Fix(OpsReadinessRow? row)
    {
        // Null command parameters and rows that are already complete are ignored.
        if (row is null || row.IsComplete)
            return;

        // An in-app surface takes priority, and the href is tried only when the surface maps to
        // nothing.
        if (InAppSurface(row.Item.ActionSurface) is { } navigate)
        {
            NavigateRequested?.Invoke(this, navigate);
            return;
        }

        if (_launcher is not null && !string.IsNullOrWhiteSpace(row.Item.ActionHref))
            await _launcher.OpenAppPathAsync(row.Item.ActionHref);
    }

    /// <summary>
    /// Only the exact, case-sensitive value "TrackEditor" maps to a screen; any other value,
    /// including null, yields null.
    /// </summary>
    private static MainMenuAction? InAppSurface(string? actionSurface) =>
        actionSurface == "TrackEditor"
            ? MainMenuAction.LayoutEditor
            : null;

    private async Task LoadAsync()
    {
        if (_catalog is null || _layoutId == Guid.Empty)
        {
            Status = "Select a layout to evaluate its operating readiness.";
            return;
        }

        var report = await _catalog.GetAsync(_layoutId);
        // A null report only updates Status, so the previous score and rows stay in place.
        if (report is null)
        {
            Status = "Couldn't evaluate readiness — reconnect and try again.";
            return;
        }

        Score = report.Score;
        RequiredScore = report.RequiredScore;
        IsReady = report.IsReady;
        BlockingReason = report.BlockingReason;
        ScoreText = $"{report.Score} / {report.RequiredScore}";

        // Clearing first makes a refresh replace the rows instead of appending to them.
        Items.Clear();
        foreach (var item in report.Items)
            Items.Add(new OpsReadinessRow(item));

        // When the layout is not ready, the report's blocking reason wins over the count. For
        // example, 3 of 5 checks complete with no reason gives "3/5 checks complete — …".
        Status = report.IsReady
            ? $"Ready to operate — {report.CompletedItemCount}/{report.TotalItemCount} checks complete."
            : report.BlockingReason ?? $"{report.CompletedItemCount}/{report.TotalItemCount} checks complete — resolve the FIX items below.";
    }
}

/// <summary>One readiness item with go-to-fix hints.</summary>
public sealed class OpsReadinessRow
{
    public OpsReadinessRow(OpsReadinessItem item) => Item = item;

    public OpsReadinessItem Item { get; }

    public string Label => Item.Label;

    public string? Evidence => Item.Evidence;

    public bool IsComplete => Item.IsComplete;

    public bool HasEvidence => !string.IsNullOrWhiteSpace(Item.Evidence);

    public string StatusBadge => IsComplete ? "OK" : "FIX";

    /// <summary>Action + guidance for incomplete items.</summary>
    public string FixHint
    {
        get
        {
            if (IsComplete)
                return string.Empty;

            // With no hint the label is returned alone, so an empty label and an empty hint give
            // empty text and ShowFix becomes false.
            return string.IsNullOrWhiteSpace(Item.ActionHint)
                ? Item.ActionLabel
                : $"{Item.ActionLabel} — {Item.ActionHint}";
        }
    }

    public bool ShowFix => !IsComplete && !string.IsNullOrWhiteSpace(FixHint);

    /// <summary>
    /// Falls back to "Fix" when the item has no action label.
    /// </summary>
    public string FixLabel => string.IsNullOrWhiteSpace(Item.ActionLabel) ? "Fix" : Item.ActionLabel;

    /// <summary>
    /// Mirrors the two routes Fix takes: an href for the launcher, or the TrackEditor surface.
    /// </summary>
    public bool CanFix =>
        !IsComplete
        && (!string.IsNullOrWhiteSpace(Item.ActionHref)
            || string.Equals(Item.ActionSurface, "TrackEditor", StringComparison.Ordinal));
}
