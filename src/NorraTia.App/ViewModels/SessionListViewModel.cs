using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>Resume Session: the organization's non-closed sessions; resuming one opens the console.</summary>
public sealed partial class SessionListViewModel : ViewModelBase
{
    private readonly ISessionCatalog? _catalog;
    private readonly ICurrentLayoutContext? _layoutContext;
    [ObservableProperty] private string _status = "Loading sessions…";

    public SessionListViewModel() : this(null, null) { }

    public SessionListViewModel(ISessionCatalog? catalog, ICurrentLayoutContext? layoutContext)
    {
        _catalog = catalog;
        _layoutContext = layoutContext;
        Ready = LoadAsync();
    }

    public Task Ready { get; }
    public ObservableCollection<SessionListItem> Sessions { get; } = new();
    public bool IsEmpty => Sessions.Count == 0;

    /// <summary>Raised once a session was resumed, with its role and era (null when it has none).</summary>
    public event EventHandler<SessionStartOptions?>? SessionResumed;

    private async Task LoadAsync()
    {
        if (_catalog is null) { Status = "No session catalog."; return; }
        try
        {
            foreach (var item in await _catalog.GetActiveSessionsAsync()) Sessions.Add(item);
            OnPropertyChanged(nameof(IsEmpty));
            Status = Sessions.Count > 0 ? $"{Sessions.Count} session(s) — select one to resume." : "No open sessions — start one from the main menu.";
        }
        catch (Exception ex) { Status = "Couldn't load sessions (" + ex.GetType().Name + "). Reconnect and try again."; }
    }

    [RelayCommand]
    private async Task Resume(SessionListItem? item)
    {
        if (item is null || _catalog is null) return;
        var result = await _catalog.StartSessionAsync(item.LayoutId, _layoutContext?.Current?.LayoutName ?? item.Name, item.Options);
        if (result.Success) SessionResumed?.Invoke(this, item.Options);
        else Status = result.Error ?? "Couldn't resume the session.";
    }
}
