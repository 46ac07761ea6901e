using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;
using System.Collections.ObjectModel;

namespace NorraTia.App.ViewModels;

/// <summary>Backs the Inventory Management page — dashboard counts plus grouped rolling-stock
/// lists by type / scale / road name / decoder. The page asks the catalog for the roster and
/// arranges it locally — no per-group requests.</summary>
public sealed partial class InventoryViewModel : ViewModelBase
{
    public ObservableCollection<InventoryGroup> Groups { get; } = new();

    /// <summary>Group-by choices, in the order the grouping control shows them (SRS).</summary>
    public const string ByType = "Type";
    public const string ByScale = "Scale";
    public const string ByRoad = "Road Name";
    public const string ByDecoder = "Decoder";

    public IReadOnlyList<string> GroupByOptions { get; } = new[] { ByType, ByScale, ByRoad, ByDecoder };

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasItems))] private int _totalCount;

    /// <summary>Counts dashboard (SRS) — equipped with DCC.</summary>
    [ObservableProperty] private int _dccCount;

    /// <summary>Counts dashboard — equipped with a DCC decoder.</summary>
    [ObservableProperty] private int _decoderCount;

    /// <summary>Counts dashboard — cars with a photo reference on the roster item.</summary>
    [ObservableProperty] private int _photoCount;

    /// <summary>Counts dashboard — cars that carry a learned speed profile (suggested duration).</summary>
    [ObservableProperty] private int _speedProfileCount;

    /// <summary>Counts dashboard — summed odometer across the fleet, in miles.</summary>
    [ObservableProperty] private decimal _totalOdometerMiles;

    private readonly IRosterCatalog? _catalog;
    private readonly List<RosterItem> _allItems = new();

    [ObservableProperty] private string _selectedGroupBy = ByType;
    [ObservableProperty] private string _status = "Loading inventory…";

    public InventoryViewModel() : this(null) { }

    public InventoryViewModel(IRosterCatalog? catalog)
    {
        _catalog = catalog;
        // The constructor does not await the first load; callers can await Ready to know when the
        // counts and groups are filled.
        Ready = LoadAsync();
    }

    public Task Ready { get; }

    public bool HasItems => TotalCount > 0;

    [RelayCommand]
    private Task Refresh() => LoadAsync();

    private async Task LoadAsync()
    {
        if (_catalog is null) { Status = "Inventory is unavailable offline."; return; }
        IReadOnlyList<RosterItem> items;
        try { items = await _catalog.ListRollingStockAsync(); }
        catch (Exception) { Status = "Could not load inventory. Try refreshing."; return; }
        // Clearing before AddRange makes a refresh replace the cached roster rather than append to
        // it.
        _allItems.Clear();
        _allItems.AddRange(items);

        TotalCount = _allItems.Count;
        DccCount = _allItems.Count(i => i.HasDcc);
        DecoderCount = _allItems.Count(i => i.HasDecoder);
        PhotoCount = _allItems.Count(i => i.HasPhoto);
        SpeedProfileCount = _allItems.Count(i => i.HasSpeedProfile);
        TotalOdometerMiles = _allItems.Sum(i => i.OdometerMiles);
        // This must run before Status is set, because the status text reads Groups.Count.
        ComputeGroups();

        Status = TotalCount == 0
            ? "No rolling stock yet — add stock via Asset Management on the web."
            : $"{TotalCount} item(s) across {Groups.Count} {SelectedGroupBy.ToLowerInvariant()}(s).";
    }

    /// <summary>Local grouping of the cached roster — counts + share of collection. Re-runs on selector
    /// change with no network; cars with no label land in an "(unspecified)" (or "(none)") bucket.</summary>
    private void ComputeGroups()
    {
        // Any selection not listed falls back to grouping by type.
        Func<RosterItem, string> key = SelectedGroupBy switch
        {
            ByScale => i => Blank(i.Scale, "(unspecified)"),
            ByRoad => i => Blank(i.RoadName, "(unspecified)"),
            ByDecoder => i => Blank(i.DecoderFamily, "(none)"),
            _ => i => Blank(i.RollingStockType, "(unspecified)"),
        };

        int total = _allItems.Count;
        var grouped = _allItems
            .GroupBy(key)
            .Select(g => new InventoryGroup(g.Key, g.Count(), total > 0 ? (double)g.Count() / total : 0))
            .OrderByDescending(g => g.Count)
            .ThenBy(g => g.Label, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The existing collection is refilled rather than replaced, so bindings to Groups stay
        // attached.
        Groups.Clear();
        foreach (InventoryGroup group in grouped) Groups.Add(group);
    }

    private static string Blank(string? value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value!;

    /// <summary>
    /// Regrouping uses the cached roster only. A change before the first load finishes groups an
    /// empty list.
    /// </summary>
    partial void OnSelectedGroupByChanged(string value) => ComputeGroups();
}

/// <summary>One bar on the collection breakdown chart — a group label (e.g. "Flat Car"), its count, and
/// its share of the whole collection (drives the bar width, SRS).</summary>
public sealed record InventoryGroup(string Label, int Count, double Share)
{
    /// <summary>Percent label for the chart, rounded to one decimal place for a tidy bar readout.</summary>
    public double Percent => Math.Round(Share * 100, 1);
}
