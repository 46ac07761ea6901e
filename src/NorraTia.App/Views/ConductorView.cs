/*
 * Builds the conductor screen in code: InitializeComponent registers three class-based styles,
 * then stacks a main dock and a car-detail overlay in one root grid. Everything shown comes from
 * bindings to DataContext members such as Subtitle, Items, Procedure, CanReport and
 * SelectedInventory. Theme brushes are looked up by key through WithResource, which keeps each
 * bound property following the resource. The overlay's field sections switch their DataContext to
 * SelectedInventory, so their paths are relative to the selected car. Small factory helpers keep
 * cards, text blocks and label/value grids consistent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using NorraTia.App.Services;

namespace NorraTia.App.Views
{
    public partial class ConductorView : UserControl
    {
        /// <summary>
        /// Styles are added to this control's own Styles collection, so every descendant that
        /// carries the "ghost", "card" or "badge" class picks them up. The dock is added before the
        /// overlay. In a Grid, later children draw on top, so the overlay covers the main content
        /// whenever it is visible.
        /// </summary>
        private void InitializeComponent()
        {
            Styles.Add(CreateGhostButtonStyle());
            Styles.Add(CreateCardButtonStyle());
            Styles.Add(CreateBadgeStyle());

            var root = new Grid();
            WithResource(root, Panel.BackgroundProperty, "RspNavy");
            Content = root;

            root.Children.Add(CreateMainDock());
            root.Children.Add(CreateDetailOverlay());
        }

        private static Style CreateGhostButtonStyle()
        {
            // The selector matches only Buttons that carry the "ghost" class. Plain buttons keep
            // the default theme look.
            var style = new Style(x => x.OfType<Button>().Class("ghost"));
            // The value 0x00FFFFFF is ARGB with a zero alpha byte. The background is set to a
            // fully transparent brush rather than left unset.
            style.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)));
            // A DynamicResourceExtension in a setter resolves its key against the styled button's
            // resource tree. A change to that resource therefore updates every ghost button.
            style.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("RspCreamDim")));
            style.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("RspGlassBorder")));
            style.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)));
            style.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 5, 12, 5)));
            style.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)));
            style.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
            return style;
        }

        private static Style CreateCardButtonStyle()
        {
            // Stretch on both the button and its content lets a card button span the full column
            // width and lay out its content edge to edge.
            var style = new Style(x => x.OfType<Button>().Class("card"));
            style.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("RspGlass")));
            style.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("RspGlassBorder")));
            style.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)));
            style.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)));
            style.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 10, 14, 10)));
            style.Setters.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
            style.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            style.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
            return style;
        }

        private static Style CreateBadgeStyle()
        {
            // This style targets Border, not Button, so it applies to the header's location badge
            // and to any other Border given the "badge" class.
            var style = new Style(x => x.OfType<Border>().Class("badge"));
            style.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(4)));
            style.Setters.Add(new Setter(Decorator.PaddingProperty, new Thickness(6, 2, 6, 2)));
            style.Setters.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
            return style;
        }

        /// <summary>
        /// The header docks to the top and the report bar to the bottom through SetDock. The main
        /// content is added last and has no dock set, so DockPanel's default last-child fill gives
        /// it the remaining space. Adding it earlier would break that layout.
        /// </summary>
        private DockPanel CreateMainDock()
        {
            var dock = new DockPanel();
            dock.Children.Add(CreateHeader());
            dock.Children.Add(CreateReportBar());
            dock.Children.Add(CreateMainContent());
            return dock;
        }

        private static StackPanel CreateHeader()
        {
            var header = new StackPanel { Margin = new Thickness(24, 24, 24, 8) };
            DockPanel.SetDock(header, Dock.Top);

            // The "*" column gives the titles all spare width. The "Auto" column sizes the action
            // row to its content and keeps it flush right.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            header.Children.Add(grid);

            var titles = new StackPanel();
            Grid.SetColumn(titles, 0);
            grid.Children.Add(titles);
            titles.Children.Add(CreateText("Conductor", 28, "RspCream", FontWeight.Light));
            // Null text leaves Text unset, so the Subtitle binding on the next line supplies it.
            var subtitle = CreateText(null, 14, "RspAccent");
            subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            subtitle.Margin = new Thickness(0, 2, 0, 0);
            titles.Children.Add(subtitle);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 8
            };
            Grid.SetColumn(actions, 1);
            grid.Children.Add(actions);

            var badge = new Border { BorderThickness = new Thickness(1) };
            badge.Classes.Add("badge");
            WithResource(badge, Border.BackgroundProperty, "RspGlass");
            WithResource(badge, Border.BorderBrushProperty, "RspGlassBorder");
            // The whole badge, pin included, is hidden whenever HasLocation is false.
            badge.Bind(Visual.IsVisibleProperty, new Binding("HasLocation"));
            var location = CreateText(null, 12, "RspCreamMuted");
            // The text is split into a fixed pin run and a bound run. Only the location part
            // changes when the Location property updates.
            location.Inlines!.Add(new Run { Text = "📍 " });
            var locationRun = new Run();
            locationRun.Bind(Run.TextProperty, new Binding("Location"));
            location.Inlines.Add(locationRun);
            badge.Child = location;
            actions.Children.Add(badge);

            var refresh = new Button { Content = "↻ Refresh" };
            refresh.Classes.Add("ghost");
            refresh.Bind(Button.CommandProperty, new Binding("RefreshCommand"));
            actions.Children.Add(refresh);

            // The status line sits in the outer stack, below the title/action grid, so it spans
            // the full header width.
            var status = CreateText(null, 12, "RspCreamDim");
            status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            status.Margin = new Thickness(0, 6, 0, 0);
            header.Children.Add(status);

            return header;
        }

        /// <summary>
        /// The bar is docked to the bottom and shown only while CanReport is true.
        /// </summary>
        private static Border CreateReportBar()
        {
            var bar = new Border
            {
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(24, 12, 24, 12)
            };
            DockPanel.SetDock(bar, Dock.Bottom);
            WithResource(bar, Border.BackgroundProperty, "RspBar");
            WithResource(bar, Border.BorderBrushProperty, "RspBarBorder");
            bar.Bind(Visual.IsVisibleProperty, new Binding("CanReport"));

            // MaxWidth 560 with centering matches the main content column, so the hint and button
            // line up with the cards above.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                MaxWidth = 560,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            bar.Child = grid;

            var hint = CreateText(null, 12, "RspCreamDim");
            Grid.SetColumn(hint, 0);
            hint.Bind(TextBlock.TextProperty, new Binding("ReportHint"));
            hint.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(hint);

            // The button is created disabled, and its tooltip text states that it is not yet
            // active. It is tinted with the "RspFix" brush, which overrides the ghost style's
            // foreground because a local binding outranks a style setter.
            var report = new Button { Content = "⚠ Report Bad Order", IsEnabled = false };
            Grid.SetColumn(report, 1);
            report.Classes.Add("ghost");
            ToolTip.SetTip(report, "Coming soon — not yet wired.");
            WithResource(report, TemplatedControl.ForegroundProperty, "RspFix");
            grid.Children.Add(report);

            return bar;
        }

        private ScrollViewer CreateMainContent()
        {
            var content = new StackPanel
            {
                MaxWidth = 560,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(24, 4, 24, 24),
                Spacing = 12
            };

            // The procedure card appears only when HasProcedure is true, together with its
            // "PROCEDURE" heading.
            var procedureCard = CreateCard(new Thickness(14, 12, 14, 12));
            procedureCard.Bind(Visual.IsVisibleProperty, new Binding("HasProcedure"));
            var procedure = new StackPanel { Spacing = 8 };
            procedure.Children.Add(CreateSectionHeader("PROCEDURE", 11));
            var steps = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<ConductorProcedureStep>((_, _) => BuildProcedureStep())
            };
            steps.Bind(ItemsControl.ItemsSourceProperty, new Binding("Procedure"));
            procedure.Children.Add(steps);
            procedureCard.Child = procedure;
            content.Children.Add(procedureCard);

            // The header is composed of three runs, so only the count part is bound. For example,
            // a three-item Items collection reads "SWITCHLIST · 3 car(s)".
            var switchlistHeader = CreateText(null, 11, "RspCreamDim", FontWeight.SemiBold);
            switchlistHeader.Bind(Visual.IsVisibleProperty, new Binding("HasItems"));
            switchlistHeader.Inlines!.Add(new Run { Text = "SWITCHLIST · " });
            var countRun = new Run();
            // This path reads the Count property of whatever collection Items currently holds.
            countRun.Bind(Run.TextProperty, new Binding("Items.Count"));
            switchlistHeader.Inlines.Add(countRun);
            switchlistHeader.Inlines.Add(new Run { Text = " car(s)" });
            content.Children.Add(switchlistHeader);

            var cards = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<ConductorSwitchlistCard>((_, _) => BuildSwitchlistCard())
            };
            cards.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
            content.Children.Add(cards);

            var emptyCard = CreateCard(new Thickness(16));
            // The "!" prefix negates the bound value, so this card is visible exactly when the
            // report bar is hidden. Only one of the two shows at a time.
            emptyCard.Bind(Visual.IsVisibleProperty, new Binding("!CanReport"));
            var empty = new StackPanel { Spacing = 6 };
            empty.Children.Add(CreateText("No train assigned", 15, "RspCream", FontWeight.SemiBold));
            var emptyStatus = CreateText(null, 12, "RspCreamDim");
            // This binds the same StatusText as the header status line. Wrapping lets longer
            // messages fit within the 560-wide column.
            emptyStatus.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            emptyStatus.TextWrapping = TextWrapping.Wrap;
            empty.Children.Add(emptyStatus);
            emptyCard.Child = empty;
            content.Children.Add(emptyCard);

            return new ScrollViewer { Content = content };
        }

        private Grid CreateDetailOverlay()
        {
            var overlay = new Grid();
            // The whole overlay, shade and panel together, is toggled by IsDetailOpen.
            overlay.Bind(Visual.IsVisibleProperty, new Binding("IsDetailOpen"));

            // The shade fills every cell of the overlay grid behind the side panel, dimming the
            // main view.
            var shade = new Border();
            WithResource(shade, Border.BackgroundProperty, "RspOverlay");
            overlay.Children.Add(shade);

            // The panel has a fixed width of 380 and is right-aligned, drawing a left edge only,
            // so it reads as a drawer over the shade.
            var panel = new Border
            {
                BorderThickness = new Thickness(1, 0, 0, 0),
                Width = 380,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            WithResource(panel, Border.BackgroundProperty, "RspPanel");
            WithResource(panel, Border.BorderBrushProperty, "RspGlassBorder");
            overlay.Children.Add(panel);

            var dock = new DockPanel { Margin = new Thickness(20, 18, 20, 18) };
            panel.Child = dock;

            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 0, 0, 12)
            };
            DockPanel.SetDock(header, Dock.Top);
            dock.Children.Add(header);

            var titles = new StackPanel();
            Grid.SetColumn(titles, 0);
            header.Children.Add(titles);
            titles.Children.Add(CreateText("CAR DETAIL", 11, "RspAccent", FontWeight.SemiBold));
            var title = CreateText(null, 18, "RspCream", FontWeight.SemiBold);
            // This binding sits outside the details stack, so it needs the full SelectedInventory
            // path. FallbackValue shows "Car detail" when that path cannot be resolved, for
            // instance when no car is selected.
            title.Bind(TextBlock.TextProperty, new Binding("SelectedInventory.DisplayName") { FallbackValue = "Car detail" });
            title.Margin = new Thickness(0, 2, 0, 0);
            titles.Children.Add(title);

            var close = new Button { Content = "✕", VerticalAlignment = VerticalAlignment.Top };
            Grid.SetColumn(close, 1);
            close.Classes.Add("ghost");
            close.Bind(Button.CommandProperty, new Binding("CloseDetailCommand"));
            header.Children.Add(close);

            var loading = CreateText("Loading car detail…", 12, "RspCreamDim");
            // The loading text docks to the top under the header. The scroller, added last, fills
            // what remains.
            DockPanel.SetDock(loading, Dock.Top);
            loading.Bind(Visual.IsVisibleProperty, new Binding("IsDetailLoading"));
            dock.Children.Add(loading);

            var scroller = new ScrollViewer();
            scroller.Bind(Visual.IsVisibleProperty, new Binding("HasDetail"));
            dock.Children.Add(scroller);

            var details = new StackPanel { Spacing = 14 };
            // The details stack rebinds its DataContext to the selected car, so every field path
            // below is resolved against SelectedInventory, not against the view model.
            details.Bind(StyledElement.DataContextProperty, new Binding("SelectedInventory"));
            scroller.Content = details;

            // Each section's grid is sized to its field count: two rows here, with labels and
            // values placed in rows 0 and 1.
            var waybillGrid = CreateFieldGrid(2);
            waybillGrid.Children.Add(CreateFieldLabel("B/L", 0));
            waybillGrid.Children.Add(CreateFieldValue(ValueBinding("BillOfLading"), 0));
            waybillGrid.Children.Add(CreateFieldLabel("Commodity", 1));
            waybillGrid.Children.Add(CreateFieldValue(ValueBinding("Commodity"), 1));
            details.Children.Add(CreateDetailSection("WAYBILL", waybillGrid));

            var physicalGrid = CreateFieldGrid(5);
            physicalGrid.Children.Add(CreateFieldLabel("AAR", 0));
            physicalGrid.Children.Add(CreateFieldValue(ValueBinding("AarType"), 0));
            physicalGrid.Children.Add(CreateFieldLabel("Length", 1));
            // The "0.#" format keeps at most one decimal and drops a trailing zero. For example,
            // 40.0 shows as "40 ft" and 52.66 as "52.7 ft".
            physicalGrid.Children.Add(CreateFieldValue(ValueBinding("LengthFt", "{0:0.#} ft"), 1));
            physicalGrid.Children.Add(CreateFieldLabel("Empty", 2));
            physicalGrid.Children.Add(CreateFieldValue(ValueBinding("EmptyWeightTons", "{0:0.#} t"), 2));
            physicalGrid.Children.Add(CreateFieldLabel("Loaded", 3));
            physicalGrid.Children.Add(CreateFieldValue(ValueBinding("LoadedWeightTons", "{0:0.#} t"), 3));
            physicalGrid.Children.Add(CreateFieldLabel("Brake", 4));
            physicalGrid.Children.Add(CreateFieldValue(ValueBinding("BrakeType"), 4));
            details.Children.Add(CreateDetailSection("PHYSICAL", physicalGrid));

            var dccGrid = CreateFieldGrid(2);
            dccGrid.Children.Add(CreateFieldLabel("Address", 0));
            dccGrid.Children.Add(CreateFieldValue(ValueBinding("DccAddress"), 0));
            dccGrid.Children.Add(CreateFieldLabel("Sound", 1));
            // SoundDecoder uses a plain Binding instead of ValueBinding, so it gets no dash
            // fallback. A null or unresolved value leaves this cell blank.
            dccGrid.Children.Add(CreateFieldValue(new Binding("SoundDecoder"), 1));
            details.Children.Add(CreateDetailSection("DCC", dccGrid));

            var codes = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildBadOrderCode())
            };
            codes.Bind(ItemsControl.ItemsSourceProperty, new Binding("BadOrderCodes"));
            var inspection = CreateDetailSection("INSPECTION", codes);
            inspection.Bind(Visual.IsVisibleProperty, new Binding("BadOrderCodes.Count"));
            details.Children.Add(inspection);

            return overlay;
        }

        /// <summary>
        /// This builds the same glass look as the "card" button style, but as a plain Border that
        /// holds content and takes no clicks.
        /// </summary>
        private static Border CreateCard(Thickness padding)
        {
            var card = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = padding
            };
            WithResource(card, Border.BackgroundProperty, "RspGlass");
            WithResource(card, Border.BorderBrushProperty, "RspGlassBorder");
            return card;
        }

        /// <summary>
        /// A section is a small heading above one body control, with 4 units of spacing between
        /// them.
        /// </summary>
        private static StackPanel CreateDetailSection(string title, Control body)
        {
            var section = new StackPanel { Spacing = 4 };
            section.Children.Add(CreateSectionHeader(title, 10));
            section.Children.Add(body);
            return section;
        }

        private static TextBlock CreateSectionHeader(string text, double fontSize)
        {
            return CreateText(text, fontSize, "RspCreamDim", FontWeight.SemiBold);
        }

        /// <summary>
        /// The rows argument must cover the highest row index callers use. The callers pass 2 and 5
        /// for rows 0–1 and 0–4, and a higher index would fall into the last row. Labels get a
        /// fixed 100-unit column, and values take the rest.
        /// </summary>
        private static Grid CreateFieldGrid(int rows)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("100,*"),
                RowDefinitions = new RowDefinitions(),
                RowSpacing = 3
            };
            for (var i = 0; i < rows; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            }
            return grid;
        }

        /// <summary>
        /// Labels always go in column 0 at the given row, in the dim foreground.
        /// </summary>
        private static TextBlock CreateFieldLabel(string text, int row)
        {
            var label = CreateText(text, 12, "RspCreamDim");
            Grid.SetRow(label, row);
            Grid.SetColumn(label, 0);
            return label;
        }

        /// <summary>
        /// The value's text comes only from the supplied binding. It is placed in column 1 beside
        /// the label of the same row.
        /// </summary>
        private static TextBlock CreateFieldValue(Binding binding, int row)
        {
            var value = new TextBlock();
            Grid.SetRow(value, row);
            Grid.SetColumn(value, 1);
            value.Bind(TextBlock.TextProperty, binding);
            value.FontSize = 12;
            WithResource(value, TextBlock.ForegroundProperty, "RspCream");
            return value;
        }

        /// <summary>
        /// FallbackValue covers a path that cannot be resolved, and TargetNullValue covers a
        /// property that resolves to null. Both show "—", so an empty field never shows a blank
        /// cell. A format is applied only when one is given.
        /// </summary>
        private static Binding ValueBinding(string path, string? format = null)
        {
            var binding = new Binding(path) { FallbackValue = "—", TargetNullValue = "—" };
            if (format != null)
            {
                binding.StringFormat = format;
            }
            return binding;
        }

        /// <summary>
        /// Null text leaves Text unset so a later Bind can supply it. A null weight keeps the
        /// default font weight.
        /// </summary>
        private static TextBlock CreateText(string? text, double fontSize, string foregroundKey, FontWeight? weight = null)
        {
            var block = new TextBlock { FontSize = fontSize };
            if (text != null)
            {
                block.Text = text;
            }
            if (weight.HasValue)
            {
                block.FontWeight = weight.Value;
            }
            WithResource(block, TextBlock.ForegroundProperty, foregroundKey);
            return block;
        }

        /// <summary>
        /// GetResourceObservable looks up the key from the target's place in the visual tree and
        /// emits again when the resolved resource changes. Binding that observable keeps the
        /// property following theme or tree changes. The method returns the same control so calls
        /// can be chained.
        /// </summary>
        private static T WithResource<T>(T target, AvaloniaProperty property, string key) where T : Control
        {
            target.Bind(property, target.GetResourceObservable(key));
            return target;
        }
    }
}
