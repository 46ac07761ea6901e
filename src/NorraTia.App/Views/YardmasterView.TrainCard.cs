/*
 * Builds, entirely in code, a bordered card that shows one train from whatever object is its
 * DataContext: a title row with a conditional hazmat badge, a summary line of car and load counts,
 * and a priority chip. Every data value arrives through a path binding, so the card holds no state
 * of its own and updates as the bound properties change. Theme colours come from resource lookups,
 * and priority colouring goes through YardmasterConverters.PriorityBrush.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

public partial class YardmasterView : UserControl
{
    /// <summary>Card for one train: title with a hazmat badge, car and load
    /// counts, and a chip coloured by the train's priority.</summary>
    private static Control BuildTrainCard()
    {
        // Brush values are ARGB, so the leading 0x0D gives an alpha of 13/255, about 5%, which
        // leaves only a faint tint over whatever is behind the card.
        var card = new Border
        {
            Background = new ImmutableSolidColorBrush(0x0DFFF8EBu),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 7, 10, 7),
            Margin = new Thickness(0, 0, 0, 6),
        };
        // The border brush follows the resource lookup, which resolves once the card sits in a
        // tree that defines RspGlassBorder and picks up later changes to it.
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("RspGlassBorder"));

        // The Auto column sizes the priority chip to its text, and the star column gives the
        // details all the remaining width.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        card.Child = grid;

        var details = new StackPanel();
        Grid.SetColumn(details, 0);
        grid.Children.Add(details);

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        details.Children.Add(header);

        var title = new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("RspCream"));
        header.Children.Add(title);

        var hazmat = new Border
        {
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(4, 1, 4, 1),
            Background = new ImmutableSolidColorBrush(0x33F87171u),
            Child = new TextBlock
            {
                Text = "HAZMAT",
                FontSize = 9,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFFFFB4B4u),
            },
        };
        // The badge shows only when IsHazmat is true and otherwise takes no space in the header.
        hazmat.Bind(Visual.IsVisibleProperty, new Binding("IsHazmat"));
        header.Children.Add(hazmat);

        var counts = new TextBlock { FontSize = 11, Margin = new Thickness(0, 2, 0, 0) };
        counts.Bind(TextBlock.ForegroundProperty, counts.GetResourceObservable("RspCreamDim"));
        // The four runs read as one line; for example, CarCount 12 and LoadedCount 8 give "12 cars
        // · 8 loaded".
        var carCount = new Run();
        carCount.Bind(Run.TextProperty, new Binding("CarCount"));
        counts.Inlines!.Add(carCount);
        counts.Inlines.Add(new Run { Text = " cars · " });
        var loadedCount = new Run();
        loadedCount.Bind(Run.TextProperty, new Binding("LoadedCount"));
        counts.Inlines.Add(loadedCount);
        counts.Inlines.Add(new Run { Text = " loaded" });
        details.Children.Add(counts);

        var priority = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(7, 2, 7, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new ImmutableSolidColorBrush(0x22000000u),
            BorderThickness = new Thickness(1),
        };
        Grid.SetColumn(priority, 1);
        // The border and the text both pass the same Priority value through PriorityBrush, so they
        // share one colour while the text shows the priority itself.
        priority.Bind(Border.BorderBrushProperty, new Binding("Priority") { Converter = YardmasterConverters.PriorityBrush });

        var priorityText = new TextBlock { FontSize = 10, FontWeight = FontWeight.SemiBold };
        priorityText.Bind(TextBlock.TextProperty, new Binding("Priority"));
        priorityText.Bind(TextBlock.ForegroundProperty, new Binding("Priority") { Converter = YardmasterConverters.PriorityBrush });
        priority.Child = priorityText;
        grid.Children.Add(priority);

        return card;
    }
}
