/*
 * Connects an editor control named Editor to a MainViewModel in both directions. Editor gestures
 * such as placement, selection, delete, undo and redo, clipboard, move, save and rotate are
 * forwarded to view-model methods. View-model changes (palette selection, a replaced scene,
 * refresh requests) are pushed back into the control. Editor subscriptions are made once in the
 * constructor, while view-model subscriptions are added in Wire and removed in Unwire, tracked
 * through _vm. Async view-model work is started and its task discarded, so handlers return at
 * once, and gestures made while no view model is wired are dropped.
 */
using Avalonia.Controls;
using NorraTia.App.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using NorraTia.App.TrackEditor;
using NorraTia.App.TrackEditor.Model;
namespace NorraTia.App.Views
{
    public partial class MainView : UserControl
    {
        /// <summary>
        /// The view model whose events are currently subscribed, or null when none is wired, which
        /// turns every editor-to-view-model forwarder into a no-op.
        /// </summary>
        private MainViewModel? _vm;

        public MainView()
        {
            InitializeComponent();

            // These editor handlers are never removed, because they reach the view model only
            // through _vm, so swapping the view model needs no re-subscription on the control.
            Editor.PlacementRequested += OnPlacementRequested;
            Editor.SelectionChanged += OnSelectionChanged;
            Editor.DeleteRequested += OnDeleteRequested;
            Editor.UndoRequested += OnUndoRequested;
            Editor.RedoRequested += OnRedoRequested;

            Editor.CopyRequested += (_, cells) => _vm?.Copy(cells);
            Editor.CutRequested += (_, cells) =>
            {
                // The returned task is discarded, so CutAsync runs on without this handler waiting
                // for it or seeing its exceptions.
                if (_vm != null) _ = _vm.CutAsync(cells);
            };
            Editor.PasteRequested += (_, _) =>
            {
                if (_vm != null) _ = _vm.PasteAsync();
            };
            Editor.DuplicateRequested += (_, cells) =>
            {
                if (_vm != null) _ = _vm.DuplicateAsync(cells);
            };
            Editor.MoveRequested += (_, gesture) =>
            {
                if (_vm != null) _ = _vm.MoveAsync(gesture);
            };
            Editor.SaveRequested += (_, _) =>
            {
                if (_vm != null) _ = _vm.SaveAsync();
            };
            Editor.RotateSelectionRequested += (_, cells) =>
            {
                if (_vm != null) _ = _vm.RotateSelectedAsync(cells);
            };

            // Re-wire whenever a new view model is assigned.
            DataContextChanged += (_, _) => Wire(DataContext as MainViewModel);
            // Wiring again on attach restores the subscriptions that a detach removed, since an
            // unchanged DataContext would not raise DataContextChanged a second time.
            AttachedToVisualTree += (_, _) => Wire(DataContext as MainViewModel);
            // Dropping the view-model subscriptions on detach leaves the view model's events
            // holding no handlers of this view.
            DetachedFromVisualTree += (_, _) => Unwire();
        }

        private void Wire(MainViewModel? vm)
        {
            // Wire can run twice for one instance, once from DataContextChanged and once from
            // attach, and this guard stops the second call from unsubscribing, resubscribing and
            // re-pushing Scene and ArmedElement.
            if (ReferenceEquals(_vm, vm)) return;
            // The previous view model is unhooked before the new one is stored; a null vm leaves
            // the view unwired while Editor.Scene keeps the last scene.
            Unwire();
            _vm = vm;
            if (vm is null) return;

            vm.PropertyChanged += OnViewModelPropertyChanged;
            vm.Palette.PropertyChanged += OnPalettePropertyChanged;
            vm.Properties.Committed += OnPropertyCommitted;
            vm.SceneRefreshRequested += OnSceneRefreshRequested;

            // Initial sync, since later scene and palette changes reach the control only through
            // the property-change events subscribed above.
            Editor.Scene = vm.Editor;
            Editor.ArmedElement = vm.Palette.SelectedElement;
        }

        private void Unwire()
        {
            if (_vm is null) return;
            _vm.PropertyChanged -= OnViewModelPropertyChanged;
            _vm.Palette.PropertyChanged -= OnPalettePropertyChanged;
            _vm.Properties.Committed -= OnPropertyCommitted;
            _vm.SceneRefreshRequested -= OnSceneRefreshRequested;
            _vm = null;
        }

        // ─── Editor -> ViewModel ──────────────────────────────────────

        private void OnSelectionChanged(object? sender, EditorCell? cell)
            => _vm?.Properties.Load(cell);

        private void OnPropertyCommitted(object? sender, CellPropertyCommit commit)
        {
            // Fire-and-forget: the panel must never block the UI thread.
            if (_vm != null) _ = _vm.ApplyPropertyEditAsync(commit);
        }

        // ─── ViewModel -> editor ──────────────────────────────────────

        private void OnPalettePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Other palette property changes are ignored; only a new SelectedElement re-arms the
            // editor.
            if (e.PropertyName != nameof(PaletteViewModel.SelectedElement)) return;
            if (_vm != null) Editor.ArmedElement = _vm.Palette.SelectedElement;
        }

        private void OnPlacementRequested(object? sender, DrawResult result)
        {
            // Fire-and-forget: the click must not block the UI thread.
            if (_vm != null) _ = _vm.HandlePlacementsAsync(result);
        }

        private void OnDeleteRequested(object? sender, IReadOnlyList<EditorCell> cells)
        {
            if (_vm != null) _ = _vm.DeleteAsync(cells);
        }

        private void OnUndoRequested(object? sender, EventArgs e)
        {
            if (_vm != null) _ = _vm.UndoAsync();
        }

        private void OnRedoRequested(object? sender, EventArgs e)
        {
            if (_vm != null) _ = _vm.RedoAsync();
        }

        private void OnSceneRefreshRequested(object? sender, EventArgs e)
            => Editor.Refresh();

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A view model that replaces its Editor scene gets it reassigned to the control, so
            // the control never keeps drawing the old one.
            if (e.PropertyName == nameof(MainViewModel.Editor) && _vm != null)
            {
                Editor.Scene = _vm.Editor;
            }
        }

        /// <summary>
        /// The toolbar handlers from here down act on the editor control itself, not on _vm.
        /// </summary>
        private void OnZoomIn(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
            => Editor.ZoomIn();

        private void OnZoomOut(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
            => Editor.ZoomOut();

        private void OnZoomToFit(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
            => Editor.ZoomToFit();

        private void OnUndo(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
            => Editor.Undo();

        private void OnRedo(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
            => Editor.Redo();

        private void OnDelete(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
            => Editor.DeleteSelection();

        private void OnCycleMode(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Plain / Codes / Relay cycle. Geometry-source stays out of the
            // three-way cycle.
            var next = Editor.Scene.Mode switch
            {
                NorraTia.Application.RailCommand.CellRendering.SwitchboardDisplayMode.Plain
                    => NorraTia.Application.RailCommand.CellRendering.SwitchboardDisplayMode.Codes,
                NorraTia.Application.RailCommand.CellRendering.SwitchboardDisplayMode.Codes
                    => NorraTia.Application.RailCommand.CellRendering.SwitchboardDisplayMode.Relay,
                _ => NorraTia.Application.RailCommand.CellRendering.SwitchboardDisplayMode.Plain,
            };
            Editor.SetMode(next);
        }
    }
}
