using Avalonia.Controls;
using Avalonia.Interactivity;
using NorraTia.App.TrackEditor;
using NorraTia.App.ViewModels;
using NorraTia.Application.RailCommand.CellRendering;

namespace NorraTia.App.Views;

/// <summary>
/// Yardmaster editor code-behind. The DataContext supplies the
/// <see cref="YardmasterViewModel"/>; we bind the embedded
/// track editor to VM.Scene and re-paint after host-driven edits via the
/// VM's SceneRefreshRequested event.
/// </summary>
public partial class YardmasterView : UserControl
{
    private YardmasterViewModel? _vm;

    /// <summary>The yard diagram that <see cref="BuildLayout"/> registers by name.</summary>
    private TrackEditorControl YardScene => this.FindControl<TrackEditorControl>("YardScene")!;

    public YardmasterView()
    {
        InitializeComponent();
        BuildLayout();
        DataContextChanged += (_, _) => Wire(DataContext as YardmasterViewModel);

        // Wire() is idempotent: the early-return guard for the same-vm case
        // keeps double-wiring cheap, so we also listen for attach as a
        // fallback in case a DataContext change was missed.
        AttachedToVisualTree += (_, _) => Wire(DataContext as YardmasterViewModel);
    }

    private void Wire(YardmasterViewModel? vm)
    {
        // The same view model arriving again, from the attach event after a data context change or
        // vice versa, returns here so handlers are never subscribed twice.
        if (ReferenceEquals(_vm, vm))
        {
            return;
        }

        // Unsubscribe from the previous view model first so it no longer repaints this view and
        // does not keep it reachable through its events.
        if (_vm is not null)
        {
            _vm.SceneRefreshRequested -= OnSceneRefreshRequested;
            _vm.PropertyChanged -= OnVmPropertyChanged;
        }

        _vm = vm;
        // A null or non-matching data context leaves the editor on its last scene but
        // unsubscribed.
        if (_vm is null)
        {
            return;
        }

        // Scene is assigned before SetMode so the mode applies to the scene being shown.
        YardScene.Scene = _vm.Scene;
        YardScene.SetMode(SwitchboardDisplayMode.MultiCommand);
        _vm.SceneRefreshRequested += OnSceneRefreshRequested;
        _vm.PropertyChanged += OnVmPropertyChanged;
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // If the VM rebuilds the scene instance, pull it into the editor
        // explicitly and re-paint.
        if (e.PropertyName == nameof(YardmasterViewModel.Scene) && _vm is not null)
        {
            YardScene.Scene = _vm.Scene;
            YardScene.SetMode(SwitchboardDisplayMode.MultiCommand);
            YardScene.Refresh();
        }
    }

    private void OnSceneRefreshRequested(object? sender, System.EventArgs e)
    {
        YardScene.Refresh();
    }
}
