/*
 * Loads one train's procedure steps, switchlist cards and summary from a catalog for display, and
 * drives a drawer that shows one car's detail. The constructor starts the load at once and exposes
 * it as Ready, and the Refresh command reruns the same load. The load resolves a layout, takes
 * that layout's first train, then fills the two collections and Summary. Derived flags and text
 * are recomputed from that state. Each early exit leaves a status message in place of data.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

public sealed partial class ConductorViewModel : ViewModelBase
{
    private readonly IConductorCatalog? _catalog;
    private readonly ICurrentLayoutContext? _layoutContext;

    public ObservableCollection<ConductorProcedureStep> ProcedureStack { get; } = new();
    public ObservableCollection<ConductorSwitchlistCard> Switchlist { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTrain))]
    [NotifyPropertyChangedFor(nameof(TrainSymbol))]
    [NotifyPropertyChangedFor(nameof(NextStopName))]
    [NotifyPropertyChangedFor(nameof(HasNextStop))]
    [NotifyPropertyChangedFor(nameof(FooterSummary))]
    private ConductorTrainSummary? _summary;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCarDetail))]
    private ConductorCarDetail? _carDetail;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCarDrawerOpen))]
    private bool _carDrawerOpen;

    [ObservableProperty]
    private bool _carDetailLoading;

    [ObservableProperty]
    private string _status = "Loading switchlist…";

    public ConductorViewModel()
        : this(null, null)
    {
    }

    public ConductorViewModel(IConductorCatalog? catalog, ICurrentLayoutContext? layoutContext = null)
    {
        _catalog = catalog;
        _layoutContext = layoutContext;
        // The load starts during construction, so callers that need filled collections should
        // await Ready. Later refreshes are not tracked by Ready.
        Ready = LoadAsync();
    }

    public System.Threading.Tasks.Task Ready { get; }

    /// <summary>
    /// This is true when there are cards but no summary, so the train header still shows.
    /// </summary>
    public bool HasTrain => Summary is not null || Switchlist.Count > 0;

    public string TrainSymbol => Summary?.TrainSymbol
        ?? "Switchlist — car-by-car work order";

    public string? NextStopName => Summary?.NextStopName;

    public bool HasNextStop => !string.IsNullOrWhiteSpace(Summary?.NextStopName);

    public bool HasSwitchlist => Switchlist.Count > 0;

    public bool HasProcedureStack => ProcedureStack.Count > 0;

    /// <summary>
    /// For example, 12 cars, 845.6 tons and 612.3 ft give "12 cars · 846 tons · 612 ft", because
    /// the "0" format rounds to whole numbers.
    /// </summary>
    public string FooterSummary => Summary is { } s
        ? $"{s.CarCount} cars · {s.TonsTotal:0} tons · {s.LengthFeet:0} ft"
        : string.Empty;

    public bool IsCarDrawerOpen => CarDrawerOpen;

    public bool HasCarDetail => CarDetail is not null;

    private async System.Threading.Tasks.Task LoadAsync()
    {
        if (_catalog is null)
        {
            Status = "Conductor switchlist is unavailable offline.";
            return;
        }

        // ConfigureAwait(true) resumes on the captured context, so the bound collections and
        // properties below are changed there.
        var layouts = await _catalog.ListLayoutsAsync().ConfigureAwait(true);
        // When a catalog is supplied but no layout context is, the first layout is shown.
        var layout = _layoutContext.ResolveLayout(layouts);
        if (layout is null)
        {
            Status = "No layout — once a layout exists you'll see your switchlist here.";
            return;
        }

        var trains = await _catalog.ListTrainsAsync(layout.Id).ConfigureAwait(true);
        // Only the first train of the layout is shown.
        var train = trains.FirstOrDefault();
        if (train is null)
        {
            ProcedureStack.Clear();
            Switchlist.Clear();
            Summary = null;
            Status = "No train assigned — once a train exists you'll see your procedure stack and switchlist.";
            // These flags are raised here because an early return skips the notifications at the end
            // of the load.
            OnPropertyChanged(nameof(HasSwitchlist));
            OnPropertyChanged(nameof(HasProcedureStack));
            OnPropertyChanged(nameof(HasTrain));
            return;
        }

        // All three fetches finish before anything is cleared, so the previous list stays visible
        // until new data arrives.
        var steps = await _catalog.GetProcedureStackAsync(train.Id).ConfigureAwait(true);
        var cards = await _catalog.GetSwitchlistAsync(train.Id).ConfigureAwait(true);
        var summary = await _catalog.GetTrainSummaryAsync(train.Id).ConfigureAwait(true);

        ProcedureStack.Clear();
        foreach (var step in steps)
            ProcedureStack.Add(step);

        Switchlist.Clear();
        foreach (var card in cards)
            Switchlist.Add(card);

        Summary = summary;

        // These flags depend on collection counts, which the generated property notifications do
        // not cover, so they are raised by hand after the fill.
        OnPropertyChanged(nameof(HasSwitchlist));
        OnPropertyChanged(nameof(HasProcedureStack));
        OnPropertyChanged(nameof(HasTrain));
        var symbol = summary?.TrainSymbol ?? train.Display;
        // For example, symbol "X" with 3 cards and 5 steps gives "X · 3 car(s) · 5 step(s)."
        Status = Switchlist.Count == 0
            ? $"{symbol} · no cars on this train."
            : $"{symbol} · {Switchlist.Count} car(s) · {ProcedureStack.Count} step(s).";
    }

    [RelayCommand]
    private System.Threading.Tasks.Task Refresh() => LoadAsync();

    [RelayCommand]
    private async System.Threading.Tasks.Task OpenCarDetail(ConductorSwitchlistCard? card)
    {
        if (_catalog is null || card is null)
            return;

        CarDrawerOpen = true;
        CarDetailLoading = true;
        // Clearing first makes HasCarDetail false while loading, so the drawer never shows the
        // previous car.
        CarDetail = null;
        CarDetail = await _catalog.GetCarDetailAsync(card.CardId).ConfigureAwait(true);
        CarDetailLoading = false;
    }

    [RelayCommand]
    private void CloseCarDrawer()
    {
        CarDrawerOpen = false;
        // Clearing the detail means a reopened drawer starts without the old car's data.
        CarDetail = null;
    }
}
