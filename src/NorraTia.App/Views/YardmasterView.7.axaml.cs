/*
 * Builds in code the visual for one entry row: a rounded, tinted card with a title and a category
 * · summary line on the left and a timestamp on the right. The text comes from bindings to Title,
 * Category, Summary and Timestamp on the row's DataContext. The colours come from theme resource
 * observables, so they follow resource changes. Each call returns a new control tree, so every row
 * owns its own controls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace NorraTia.App.Views;

public partial class YardmasterView : UserControl
{
    public YardmasterView()
    {
        InitializeComponent();
    }

    internal static Control BuildEntryRow()
    {
        var border = new Border
        {
            Background = new ImmutableSolidColorBrush(0x0DFFF8EBu),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 5, 8, 5),
            Margin = new Thickness(0, 0, 0, 5),
        };
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("RspGlassBorder"));

        // Column 0 takes the remaining width for the text stack, and column 1 sizes itself to the
        // timestamp.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        };
        border.Child = grid;

        var textStack = new StackPanel();
        Grid.SetColumn(textStack, 0);
        grid.Children.Add(textStack);

        var title = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("RspCream"));
        textStack.Children.Add(title);

        var detail = new TextBlock
        {
            FontSize = 10,
        };
        detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("RspCreamMuted"));
        var categoryRun = new Run();
        categoryRun.Bind(Run.TextProperty, new Binding("Category"));
        // Inlines is asserted non-null here. A fixed middle-dot run separates the category and
        // summary runs, so both values share one text block.
        detail.Inlines!.Add(categoryRun);
        detail.Inlines.Add(new Run(" · "));
        var summaryRun = new Run();
        summaryRun.Bind(Run.TextProperty, new Binding("Summary"));
        detail.Inlines.Add(summaryRun);
        textStack.Children.Add(detail);

        var note = new TextBlock
        {
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(note, 1);
        note.Bind(TextBlock.TextProperty, new Binding("Timestamp"));
        note.Bind(TextBlock.ForegroundProperty, note.GetResourceObservable("RspCreamMuted"));
        grid.Children.Add(note);

        return border;
    }
}
