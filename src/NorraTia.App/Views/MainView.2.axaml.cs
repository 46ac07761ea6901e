/*
 * Hooks the main view to a MainWindowViewModel once one arrives as DataContext. It hands that view
 * model's editor model to the TrackEditorControl named Editor and routes button events either to
 * view-model commands or to zoom calls on that control.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using NorraTia.App.ViewModels;
using NorraTia.App.TrackEditor;

namespace NorraTia.App.Views;

public partial class MainView : UserControl
{
    public MainView()
    {
        InitializeComponent();
        PropertyChanged += (_, _) =>
        {
            // Runs on every property change, so it returns unless DataContext holds a
            // MainWindowViewModel not yet stored in ViewModel; each new view model is wired once.
            if (ReferenceEquals(DataContext, ViewModel) || DataContext is not MainWindowViewModel dc) return;
            ViewModel = dc;
            var editor = this.FindControl<TrackEditorControl>("Editor");
            if (editor is not null) editor.Model = dc.Editor;
            dc.PropertyChanged += (__, e) =>
            {
                if (e.PropertyName == nameof(MainWindowViewModel.EditorPanels))
                {
                    // Only a change to EditorPanels forces the editor to repaint.
                    var ed = this.FindControl<TrackEditorControl>("Editor");
                    if (ed is not null) ed.InvalidateVisual();
                }
            };
        };
    }

    /// <summary>
    /// These handlers do nothing until a view model has been assigned.
    /// </summary>
    private void OnCycleMode(object? s, Avalonia.Interactivity.RoutedEventArgs e) => ViewModel?.CycleMode();
    private void OnUndo(object? s, Avalonia.Interactivity.RoutedEventArgs e) => ViewModel?.Undo();
    private void OnRedo(object? s, Avalonia.Interactivity.RoutedEventArgs e) => ViewModel?.Redo();
    private void OnDelete(object? s, Avalonia.Interactivity.RoutedEventArgs e) => ViewModel?.DeleteSelection();

    /// <summary>
    /// Each zoom handler looks up the editor by name and skips the call if the control is not
    /// found.
    /// </summary>
    private void OnZoomIn(object? s, Avalonia.Interactivity.RoutedEventArgs e)
        => this.FindControl<TrackEditorControl>("Editor")?.ZoomTo(2.2, new Avalonia.Point(500, 360));
    private void OnZoomOut(object? s, Avalonia.Interactivity.RoutedEventArgs e)
        => this.FindControl<TrackEditorControl>("Editor")?.ZoomTo(0.45, new Avalonia.Point(500, 360));
    private void OnZoomToFit(object? s, Avalonia.Interactivity.RoutedEventArgs e)
        => this.FindControl<TrackEditorControl>("Editor")?.ZoomToFit();
}
