/*
 * Loads the layout list from the catalog once, at construction, and wraps each entry in a row
 * flagged active when its id matches the current layout. Ready holds that load task so callers can
 * await it. Selecting a row passes its id and name to the context, moves the active flag to rows
 * with that id, then raises LayoutSelected. A missing catalog or a failed load leaves the list
 * empty and puts the reason in Status.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;
using System.Collections.ObjectModel;

namespace NorraTia.App.ViewModels;

/// <summary>A layout row for the picker — the catalog item plus whether it's the active layout.</summary>
public sealed partial class LayoutLibraryItem(LayoutListItem item) : ObservableObject
{
    public LayoutListItem Item { get; } = item;
    public Guid Id => Item.Id;
    public string Name => Item.Name;
    /// <summary>
    /// Falls back to the word "Layout" when the scale is null, empty or whitespace.
    /// </summary>
    public string Detail => !string.IsNullOrWhiteSpace(Item.Scale) ? Item.Scale! : "Layout";
    [ObservableProperty] private bool _isActive;
}

/// <summary>Lists layouts and selects one. Empty means none have been
/// configured for this account yet; layout CRUD and import stay off this surface.</summary>
public sealed partial class LayoutLibraryViewModel : ViewModelBase
{
    private readonly ILayoutCatalog? _catalog;
    private readonly ICurrentLayoutContext? _context;
    [ObservableProperty] private string _status = "Loading layouts…";

    public LayoutLibraryViewModel() : this(null, null) { }

    public LayoutLibraryViewModel(ILayoutCatalog? catalog, ICurrentLayoutContext? context)
    {
        _catalog = catalog;
        _context = context;
        Ready = LoadAsync();
    }

    public Task Ready { get; }
    public ObservableCollection<LayoutLibraryItem> Layouts { get; } = new();
    public bool IsEmpty => Layouts.Count == 0;

    /// <summary>No in-app import surface here.</summary>
    public bool CanImport => false;

    public event EventHandler? LayoutSelected;

    private async Task LoadAsync()
    {
        if (_catalog is null) { Status = "No layout catalog."; return; }
        try
        {
            // Read once before the loop. With no context or no current layout this is null, so no
            // row starts active.
            Guid? activeId = _context?.Current?.LayoutId;
            foreach (var item in await _catalog.GetLayoutsAsync())
                Layouts.Add(new LayoutLibraryItem(item) { IsActive = activeId == item.Id });
            // IsEmpty is computed from Layouts, so bindings need this manual notification after
            // the rows are added.
            OnPropertyChanged(nameof(IsEmpty));
            Status = Layouts.Count > 0
                ? $"{Layouts.Count} layout(s) — select one to operate, or define a new layout on the web."
                : "No layouts yet — create one on the NorraTia website, then it appears here.";
        }
        catch (Exception ex) { Status = "Couldn't load layouts (" + ex.GetType().Name + "). Reconnect and try again."; }
    }

    [RelayCommand]
    private void Select(LayoutLibraryItem? item)
    {
        if (item is null) return;
        _context?.Select(item.Id, item.Name);
        // Clears the flag on every other row so the picker shows one active layout even when the
        // context is null.
        foreach (var row in Layouts) row.IsActive = row.Id == item.Id;
        // Raised after the context and the flags are updated, so handlers see the new selection.
        LayoutSelected?.Invoke(this, EventArgs.Empty);
    }
}
