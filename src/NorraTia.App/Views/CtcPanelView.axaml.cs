using Avalonia.Controls;
using NorraTia.App.ViewModels;
using NorraTia.Application.RailCommand.CellRendering;

namespace NorraTia.App.Views;

/// <summary>
/// CTC / dispatch panel control. Shows the VM's scene in the track editor
/// in Command mode and forwards cell interactions back to the VM.
/// </summary>
public partial class CtcPanelView : UserControl
{
    private CtcPanelViewModel? _vm;

    public CtcPanelView()
    {
        InitializeComponent();
        // Handle BOTH orders in which the DataContext attach and the first
        // visual-tree attach can happen. Wire is idempotent.
        DataContextChanged += (_, _) => Wire(DataContext as CtcPanelViewModel);
        AttachedToVisualTree += (_, _) => Wire(DataContext as CtcPanelViewModel);
    }

    private void Wire(CtcPanelViewModel? vm)
    {
        // Both events can fire for the same view model, so returning early keeps every handler
        // from being subscribed twice.
        if (ReferenceEquals(_vm, vm)) return;
        // Detach the previous view model first, so it no longer drives or receives events from
        // this view.
        if (_vm != null)
        {
            _vm.SceneRefreshRequested  -= OnSceneRefreshRequested;
            _vm.PropertyChanged        -= OnVmPropertyChanged;
            CtcScene.CellInteraction   -= OnCellInteraction;
        }
        _vm = vm;
        // A null DataContext leaves the view unwired but keeps the last scene displayed.
        if (_vm == null) return;

        CtcScene.Scene = _vm.Scene;
        CtcScene.SetMode(SwitchboardDisplayMode.Command);
        CtcScene.CellInteraction       += OnCellInteraction;
        _vm.SceneRefreshRequested      += OnSceneRefreshRequested;
        _vm.PropertyChanged            += OnVmPropertyChanged;
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Matched by string, so renaming the view model's Scene property silently stops scene
        // swaps reaching the control.
        if (e.PropertyName == "Scene" && _vm != null)
        {
            CtcScene.Scene = _vm.Scene;
            CtcScene.SetMode(SwitchboardDisplayMode.Command);
            CtcScene.Refresh();
        }
    }

    private void OnSceneRefreshRequested(object? sender, System.EventArgs e)
    {
        CtcScene.Refresh();
    }

    private void OnCellInteraction(object? sender, NorraTia.Application.RailCommand.CellRendering.CellInteractionRequest e)
    {
        _vm?.HandleCellInteraction(e.CellId, e.Band);
    }
}
