/*
 * Handles commit and revert of a slot's column text, a screenshot upload button, and builds a
 * track card in code. Column input is submitted when the box loses focus or Enter is pressed, and
 * the box is reset to the entry's stored text when the entry rejects the input or Escape is
 * pressed. The upload handler passes the TopLeftView control and the view model's path to the
 * screenshot service. The track card's names, labels, summary, count and border colour all come
 * from bindings on whatever DataContext the card receives.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using NorraTia.App.Diagnostics;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using NorraTia.Domain.Models;

namespace NorraTia.App.Views;

public partial class YardmasterView : UserControl
{
    private void OnBayColumnLostFocus(object? sender, RoutedEventArgs e)
    {
        // When the entry rejects the typed text, the box shows the entry's stored value again
        // instead of the rejected input.
        if (sender is TextBox { DataContext: CarSpotSlotEntry entry } tb
            && !entry.SubmitColumnInput(tb.Text))
            tb.Text = entry.ColumnInputText;
    }

    private void OnBayColumnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter uses the same commit path as losing focus, and marking the event handled stops
            // it from being handled further up.
            OnBayColumnLostFocus(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape
            && sender is TextBox { DataContext: CarSpotSlotEntry entry } tb)
        {
            // Escape throws away the typed text without calling SubmitColumnInput.
            tb.Text = entry.ColumnInputText;
            e.Handled = true;
        }
    }

    private void OnUploadView(object? sender, RoutedEventArgs e)
    {
        // Does nothing unless the DataContext is the view model and the TopLeftView control
        // exists.
        if (DataContext is YardmasterViewModel vm && TopLeftView is not null)
            YardmasterScreenshotService.WriteTopLeftUploadScreenshot(TopLeftView, vm.UploadScreenshotPath);
    }

    private static Border BuildTrackCard()
    {
        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 0, 0, 5),
            Background = new ImmutableSolidColorBrush(0x0DFFF8EB)
        };
        // The border colour follows the track's Direction through the converter.
        card.Bind(Border.BorderBrushProperty,
            new Binding("Direction") { Converter = YardmasterConverters.DirectionBrush });

        // The star column holds the name and summary, and the Auto column holds the car count at
        // the right.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        card.Child = grid;

        var info = new StackPanel();
        Grid.SetColumn(info, 0);
        grid.Children.Add(info);

        var title = new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold };
        // The foreground is taken from the RspCream resource as an observable, so it follows later
        // changes to that resource.
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("RspCream"));
        var nameRun = new Run();
        nameRun.Bind(Run.TextProperty, new Binding("Name"));
        title.Inlines!.Add(nameRun);
        title.Inlines.Add(new Run { Text = " · " });
        var directionRun = new Run();
        directionRun.Bind(Run.TextProperty, new Binding("DirectionLabel"));
        title.Inlines.Add(directionRun);
        info.Children.Add(title);

        var summary = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
        summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
        summary.Bind(TextBlock.ForegroundProperty, summary.GetResourceObservable("RspCreamDim"));
        info.Children.Add(summary);

        var count = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 11 };
        Grid.SetColumn(count, 1);
        count.Bind(TextBlock.ForegroundProperty, count.GetResourceObservable("RspCreamDim"));
        var countRun = new Run();
        // With CarCount 12, this block reads "12 cars".
        countRun.Bind(Run.TextProperty, new Binding("CarCount"));
        count.Inlines!.Add(countRun);
        count.Inlines.Add(new Run { Text = " cars" });
        grid.Children.Add(count);

        return card;
    }
}
