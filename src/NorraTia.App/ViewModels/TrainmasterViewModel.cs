using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>One scorecard tile: a value, its label, a tone ("Good"/"Warning"/"Critical"/"Info") and an optional hint.</summary>
public sealed record StatViewModel(string Label, string Value, string Tone, string? Hint = null);

/// <summary>Backs the Trainmaster tab: the layout's scorecard and its open incidents for one era.</summary>
public sealed partial class TrainmasterViewModel : PollingViewModelBase
{
    private readonly ITrainmasterCatalog? _catalog;
    private readonly Guid _layoutId;
    private readonly string _eraCode;

    [ObservableProperty] private string _status = "Loading the trainmaster board…";

    public TrainmasterViewModel(ITrainmasterCatalog? catalog, ICurrentLayoutContext? layoutContext, string eraCode)
    {
        _catalog = catalog;
        _layoutId = layoutContext?.Current?.LayoutId ?? Guid.Empty;
        _eraCode = eraCode;
        RefreshNow();
    }

    public ObservableCollection<StatViewModel> Stats { get; } = new();
    public ObservableCollection<OpenIncident> Incidents { get; } = new();

    protected override async Task RefreshCoreAsync()
    {
        if (_catalog is null || _layoutId == Guid.Empty)
        {
            Status = "Select a layout to see its trainmaster board.";
            return;
        }

        var card = await _catalog.GetScorecardAsync(_layoutId, _eraCode);
        if (card is null) { Status = "No trainmaster board for this layout."; return; }
        Stats.Clear();
        Stats.Add(new("Open incidents", card.OpenIncidents.ToString(), card.CriticalOpenIncidents > 0 ? "Critical" : "Good",
            card.CriticalOpenIncidents > 0 ? $"{card.CriticalOpenIncidents} critical" : null));
        Stats.Add(new("HOS violations", card.HosHardViolations.ToString(), card.HosHardViolations > 0 ? "Critical" : "Good",
            card.HosSoftWarnings > 0 ? $"{card.HosSoftWarnings} warning(s)" : null));
        Stats.Add(new("Equipment failures", card.OpenEquipmentFailures.ToString(), card.OpenEquipmentFailures > 0 ? "Warning" : "Good"));
        Stats.Add(new("Resolved", card.ResolvedInWindow.ToString(), "Info",
            card.AverageResolutionMinutes is { } minutes ? $"avg {minutes:0} min" : null));
        Stats.Add(new("Safety", card.SafetyRateBand, "Info"));

        Incidents.Clear();
        foreach (var incident in await _catalog.GetOpenIncidentsAsync(_layoutId, _eraCode, null)) Incidents.Add(incident);
        Status = $"{Incidents.Count} open incident(s).";
    }
}
