using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>Backs the Fleet Roster: the rolling stock and consists, filtered locally by search text,
/// type and DCC equipment.</summary>
public sealed partial class RosterViewModel : ViewModelBase
{
    private const string All = "All";
    private const string WithDcc = "DCC";
    private const string WithoutDcc = "No DCC";

    private readonly IRosterCatalog? _catalog;
    private readonly List<RosterItem> _allItems = new();

    [ObservableProperty] private string _statusText = "Loading roster…";
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private int _dccCount;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _selectedTypeFilter = All;
    [ObservableProperty] private string _selectedDccFilter = All;

    /// <summary>
    /// Without a catalog, loading only reports that the roster is unavailable.
    /// </summary>
    public RosterViewModel() : this(null) { }

    public RosterViewModel(IRosterCatalog? catalog)
    {
        _catalog = catalog;
        // Ready is the first load, so callers can await it.
        Ready = LoadAsync();
    }

    public Task Ready { get; }
    public ObservableCollection<RosterItem> Items { get; } = new();
    public ObservableCollection<RosterConsist> Consists { get; } = new();
    public ObservableCollection<string> TypeFilters { get; } = new() { All };
    public IReadOnlyList<string> DccFilters { get; } = new[] { All, WithDcc, WithoutDcc };
    public int ShownCount => Items.Count;
    public int ConsistCount => Consists.Count;
    public bool HasItems => Items.Count > 0;
    public bool HasConsists => Consists.Count > 0;

    [RelayCommand]
    private Task Refresh() => LoadAsync();

    [RelayCommand]
    private void ClearFilters()
    {
        SearchText = string.Empty;
        SelectedTypeFilter = All;
        SelectedDccFilter = All;
    }

    partial void OnSearchTextChanged(string value) => ApplyFilters();
    partial void OnSelectedTypeFilterChanged(string value) => ApplyFilters();
    partial void OnSelectedDccFilterChanged(string value) => ApplyFilters();

    private async Task LoadAsync()
    {
        if (_catalog is null) { StatusText = "The roster is unavailable offline."; return; }
        IReadOnlyList<RosterItem> items;
        IReadOnlyList<RosterConsist> consists;
        // Both lists are fetched before anything is replaced, so a failed load leaves the previous
        // roster on screen.
        try { items = await _catalog.ListRollingStockAsync(); consists = await _catalog.ListConsistsAsync(); }
        catch (Exception) { StatusText = "Could not load the roster. Try refreshing."; return; }
        _allItems.Clear();
        _allItems.AddRange(items);
        Consists.Clear();
        foreach (var consist in consists) Consists.Add(consist);

        TotalCount = _allItems.Count;
        DccCount = _allItems.Count(i => i.HasDcc);
        // The selection is kept across the rebuild. If its type is gone, it falls back to All.
        var selectedType = SelectedTypeFilter;
        TypeFilters.Clear();
        TypeFilters.Add(All);
        // Blank types are left out, so such items appear only under All. The rest are deduplicated
        // and sorted.
        foreach (var type in _allItems.Select(i => i.RollingStockType).Where(t => !string.IsNullOrWhiteSpace(t)).Distinct().Order())
            TypeFilters.Add(type);
        SelectedTypeFilter = TypeFilters.Contains(selectedType) ? selectedType : All;
        OnPropertyChanged(nameof(ConsistCount));
        OnPropertyChanged(nameof(HasConsists));
        // Filters are applied again here because setting an unchanged selection raises no change
        // callback.
        ApplyFilters();
        StatusText = TotalCount == 0
            ? "No rolling stock yet — add stock via Asset Management on the web."
            : $"{TotalCount} item(s), {ConsistCount} consist(s).";
    }

    private void ApplyFilters()
    {
        // Surrounding spaces are ignored. An empty search matches everything.
        string search = SearchText.Trim();
        Items.Clear();
        foreach (var item in _allItems.Where(i =>
                     (SelectedTypeFilter is null or All || i.RollingStockType == SelectedTypeFilter)
                     && (SelectedDccFilter is null or All || i.HasDcc == (SelectedDccFilter == WithDcc))
                     && (search.Length == 0
                         || i.RoadName.Contains(search, StringComparison.OrdinalIgnoreCase)
                         || i.RoadNumber.Contains(search, StringComparison.OrdinalIgnoreCase)
                         || i.DccAddress.ToString() == search)))
            Items.Add(item);
        // ShownCount and HasItems are computed, so their changes are raised by hand.
        OnPropertyChanged(nameof(ShownCount));
        OnPropertyChanged(nameof(HasItems));
    }
}
