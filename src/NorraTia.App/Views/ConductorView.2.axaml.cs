/*
 * Builds, in code, the control trees for two kinds of list item: a status row and a clickable
 * entry card. Each call returns a fresh, unshared tree, so one factory call can serve each item.
 * The data is never passed in; every control binds by property name to whatever DataContext the
 * item receives. Colours come either from theme resources looked up by key or from brush-key
 * properties on the item, passed through BrushKeyConverter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

public partial class ConductorView : UserControl
{
    internal static Control BuildStatusLine()
    {
        // The Auto column sizes to the icon and the Star column gives the text the remaining
        // width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            },
            Margin = new Thickness(0, 3, 0, 3)
        };

        var icon = new TextBlock();
        grid.Children.Add(icon);
        Grid.SetColumn(icon, 0);
        icon.Bind(TextBlock.TextProperty, new Binding("Icon"));
        icon.FontSize = 13;
        // The fixed width makes the Auto icon column the same on every row, whatever the glyph, so
        // the text lines up across rows.
        icon.Width = 20;
        icon.Bind(TextBlock.ForegroundProperty, new Binding("IconBrushKey") { Converter = BrushKeyConverter.Instance });

        var text = new TextBlock();
        grid.Children.Add(text);
        Grid.SetColumn(text, 1);
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        text.FontSize = 13;
        text.FontWeight = FontWeight.Medium;
        // A resource observable rather than a one-off lookup, so the text colour follows changes
        // to the RspCream resource.
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("RspCream"));
        text.VerticalAlignment = VerticalAlignment.Center;

        return grid;
    }

    internal static Control BuildEntryCard()
    {
        var button = new Button();
        button.Classes.Add("card");
        button.Margin = new Thickness(0, 0, 0, 8);
        // The command is found on the enclosing ItemsControl's DataContext, not on the item.
        // Outside an ItemsControl the binding does not resolve and the button gets no command.
        button.Bind(Button.CommandProperty, new Binding("DataContext.OpenCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // An empty binding passes the item's own DataContext, so OpenCommand receives the clicked
        // entry.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
            }
        };
        button.Content = grid;

        var body = new StackPanel { Spacing = 3 };
        grid.Children.Add(body);
        Grid.SetColumn(body, 0);

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        body.Children.Add(header);

        var badge = new Border();
        header.Children.Add(badge);
        badge.Classes.Add("badge");
        badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("RspGlass"));
        // AccentBrushKey also drives the badge text below, so the outline and the label share one
        // colour.
        badge.Bind(Border.BorderBrushProperty, new Binding("AccentBrushKey") { Converter = BrushKeyConverter.Instance });
        badge.BorderThickness = new Thickness(1);

        var badgeText = new TextBlock();
        badge.Child = badgeText;
        badgeText.Bind(TextBlock.TextProperty, new Binding("Badge"));
        badgeText.FontSize = 10;
        badgeText.FontWeight = FontWeight.Bold;
        badgeText.Bind(TextBlock.ForegroundProperty, new Binding("AccentBrushKey") { Converter = BrushKeyConverter.Instance });

        var title = new TextBlock();
        header.Children.Add(title);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.FontSize = 14;
        title.FontWeight = FontWeight.SemiBold;
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("RspCream"));
        title.VerticalAlignment = VerticalAlignment.Center;

        var subtitle = new TextBlock();
        body.Children.Add(subtitle);
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        subtitle.FontSize = 12;
        subtitle.Bind(TextBlock.ForegroundProperty, subtitle.GetResourceObservable("RspCreamDim"));

        // The chevron is in the Auto column, after the Star column that holds the body, so it
        // stays at the card's right edge.
        var chevron = new TextBlock();
        grid.Children.Add(chevron);
        Grid.SetColumn(chevron, 1);
        chevron.Text = "›";
        chevron.FontSize = 18;
        chevron.Bind(TextBlock.ForegroundProperty, chevron.GetResourceObservable("RspCreamDim"));
        chevron.VerticalAlignment = VerticalAlignment.Center;

        return button;
    }
}
