/*
 * Builds, in code, a clickable card for one item, whose data context supplies Kind, Status, Title,
 * Subtitle and AccentKey. BuildTrainCard returns a Button holding a stacked header row, title and
 * subtitle. Theme brushes are looked up as resource observables, so they follow resource changes.
 * The card's command is taken from an enclosing ItemsControl's data context rather than from the
 * item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

public partial class TrainmasterView : UserControl
{
    public TrainmasterView()
    {
        InitializeComponent();
    }

    private static Control BuildTrainCard()
    {
        var card = new Button
        {
            Width = 320,
            Margin = new Thickness(0, 0, 10, 10)
        };
        card.Classes.Add("card");
        // Resolves OpenItemCommand on the DataContext of the nearest ancestor ItemsControl;
        // outside such a control the binding finds no source and the button gets no command.
        card.Bind(Button.CommandProperty, new Binding("DataContext.OpenItemCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // An empty Binding yields the card's own DataContext, so the clicked item is passed as the
        // command parameter.
        card.Bind(Button.CommandParameterProperty, new Binding());

        var content = new StackPanel { Spacing = 5 };
        card.Content = content;

        // The star column between two Auto columns takes the spare width, pushing the kind badge
        // left and the status badge right.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        content.Children.Add(header);

        var kindBadge = new Border();
        header.Children.Add(kindBadge);
        Grid.SetColumn(kindBadge, 0);
        kindBadge.Classes.Add("badge");
        // GetResourceObservable keeps the brush tied to the RspGlass resource, so a changed
        // resource updates the badge.
        kindBadge.Bind(Border.BackgroundProperty, kindBadge.GetResourceObservable("RspGlass"));
        // The accent key goes through BrushKeyConverter.Instance; the kind text uses the same
        // conversion, so border and text share one colour.
        kindBadge.Bind(Border.BorderBrushProperty, new Binding("AccentKey") { Converter = BrushKeyConverter.Instance });
        kindBadge.BorderThickness = new Thickness(1);

        var kindText = new TextBlock();
        kindBadge.Child = kindText;
        kindText.Bind(TextBlock.TextProperty, new Binding("Kind"));
        kindText.FontSize = 10;
        kindText.FontWeight = FontWeight.Bold;
        kindText.Bind(TextBlock.ForegroundProperty, new Binding("AccentKey") { Converter = BrushKeyConverter.Instance });

        var statusBadge = new Border();
        header.Children.Add(statusBadge);
        Grid.SetColumn(statusBadge, 2);
        statusBadge.Classes.Add("badge");
        statusBadge.Bind(Border.BackgroundProperty, statusBadge.GetResourceObservable("RspGlass"));
        statusBadge.Bind(Border.BorderBrushProperty, statusBadge.GetResourceObservable("RspGlassBorder"));
        statusBadge.BorderThickness = new Thickness(1);

        var statusText = new TextBlock();
        statusBadge.Child = statusText;
        statusText.Bind(TextBlock.TextProperty, new Binding("Status"));
        statusText.FontSize = 10;
        statusText.Bind(TextBlock.ForegroundProperty, statusText.GetResourceObservable("RspCreamMuted"));

        var title = new TextBlock();
        content.Children.Add(title);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.FontSize = 13;
        title.FontWeight = FontWeight.SemiBold;
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("RspCream"));
        title.TextWrapping = TextWrapping.Wrap;
        // With wrapping on, MaxLines caps a long title at two lines.
        title.MaxLines = 2;

        var subtitle = new TextBlock();
        content.Children.Add(subtitle);
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        subtitle.FontSize = 11;
        subtitle.Bind(TextBlock.ForegroundProperty, subtitle.GetResourceObservable("RspCreamDim"));

        return card;
    }
}
