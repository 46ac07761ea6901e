/*
 * Code-behind for the yard work list. The constructor loads the XAML, looks up the
 * "YardmasterList" items control and hands it to YardDragDrop at Loaded priority. BuildYardItem
 * builds one list entry entirely in code. The entry is a rounded border whose outline colour
 * follows the item's Direction, holding a title, a description and a car count. Entries keep no
 * state of their own; every shown value comes from bindings to the item's data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

/// <summary>
/// XAML-Code-Behind der Arbeitsliste (DESIGN G2).
/// </summary>
public partial class YardmasterView : UserControl
{
    public YardmasterView()
    {
        // Load must run first, because FindControl below only finds controls that the loaded XAML
        // has created.
        AvaloniaXamlLoader.Load(this);

        // Drag&Drop NUR hier (DESIGN G2/S3 — sonst kein Drag-Code im Projekt).
        var list = this.FindControl<ItemsControl>("YardmasterList");
        // If the named list is missing, drag and drop is skipped without error; otherwise Enable
        // is queued rather than called during construction.
        if (list is not null)
            Dispatcher.UIThread.Post(() => YardDragDrop.Enable(list), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Eintrag der Arbeitsliste: Gleis · Richtung, Beschreibung, Wagenanzahl.
    /// </summary>
    internal static Control BuildYardItem()
    {
        var border = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 0, 0, 5),
            Background = new SolidColorBrush(Color.FromUInt32(0x0DFFF8EB))
        };
        // The outline colour comes from the item's Direction through the DirectionBrush converter.
        border.Bind(Border.BorderBrushProperty, new Binding("Direction")
        {
            Converter = YardmasterConverters.DirectionBrush
        });

        // The star column takes the remaining width for the text, and the auto column fits the
        // count, so long descriptions get trimmed instead of pushing the count aside.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
            }
        };
        border.Child = grid;

        var textStack = new StackPanel();
        Grid.SetColumn(textStack, 0);
        grid.Children.Add(textStack);

        var title = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold
        };
        // Binding to the resource observable lets the colour follow later changes of the resource.
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("RspCream"));
        // The title reads TrackName, then " · ", then DirectionLabel, built from three inline
        // runs.
        var trackRun = new Run();
        trackRun.Bind(Run.TextProperty, new Binding("TrackName"));
        title.Inlines!.Add(trackRun);
        title.Inlines.Add(new Run { Text = " · " });
        var directionRun = new Run();
        directionRun.Bind(Run.TextProperty, new Binding("DirectionLabel"));
        title.Inlines.Add(directionRun);
        textStack.Children.Add(title);

        var description = new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("RspCreamDim"));
        textStack.Children.Add(description);

        var count = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 11
        };
        Grid.SetColumn(count, 1);
        count.Bind(TextBlock.ForegroundProperty, count.GetResourceObservable("RspCreamDim"));
        var countRun = new Run();
        countRun.Bind(Run.TextProperty, new Binding("CarCount"));
        count.Inlines!.Add(countRun);
        // The suffix is fixed text, so a CarCount of 12 shows as "12 cars" and a count of 1 as "1
        // cars".
        count.Inlines.Add(new Run { Text = " cars" });
        grid.Children.Add(count);

        return border;
    }
}
