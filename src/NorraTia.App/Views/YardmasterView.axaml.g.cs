using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views
{
    public partial class YardmasterView : UserControl
    {
        private void BuildLayout()
        {
            AddStyles();

            var nameScope = new NameScope();

            var root = new Grid();
            BindResource(root, Panel.BackgroundProperty, "RspNavy");

            var dock = new DockPanel();
            dock.Children.Add(BuildHeader());
            dock.Children.Add(new ScrollViewer { Content = BuildBody(nameScope) });
            root.Children.Add(dock);
            root.Children.Add(BuildTrackDrawer());

            Content = root;

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        private void AddStyles()
        {
            Styles.Add(new Style(x => x.OfType<Button>().Class("ghost"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF)),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("RspCreamDim")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("RspGlassBorder")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 5)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                }
            });

            Styles.Add(new Style(x => x.OfType<Button>().Class("track"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x0DFFF8EB)),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("RspGlassBorder")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 7)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 6)),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                }
            });

            Styles.Add(new Style(x => x.OfType<Border>().Class("card"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("RspPanel")),
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("RspGlassBorder")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(12)),
                    new Setter(Decorator.PaddingProperty, new Thickness(16)),
                }
            });
        }

        private static Control BuildHeader()
        {
            var header = new Border
            {
                Padding = new Thickness(20, 12),
                BorderThickness = new Thickness(0, 0, 0, 1),
            };
            DockPanel.SetDock(header, Dock.Top);
            BindResource(header, Border.BackgroundProperty, "RspPanel");
            BindResource(header, Border.BorderBrushProperty, "RspGlassBorder");

            var siteName = ResourceText(null, 18, "RspCream", FontWeight.SemiBold);
            BindPath(siteName, TextBlock.TextProperty, "Title");

            var summary = ResourceText(null, 12, "RspCreamMuted");
            BindPath(summary, TextBlock.TextProperty, "HeaderSubtitle");
            summary.Margin = new Thickness(0, 2, 0, 0);

            var titles = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Children = { siteName, summary },
            };

            var alertText = ResourceText(null, 12, "RspAccent", FontWeight.SemiBold);
            BindPath(alertText, TextBlock.TextProperty, "OnHandLabel");

            var alertChip = new Border
            {
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(10, 4),
                Background = new ImmutableSolidColorBrush(0x1F2DD4BF),
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = alertText,
            };
            Grid.SetColumn(alertChip, 1);
            BindPath(alertChip, Visual.IsVisibleProperty, "HasYard");

            var refresh = GhostButton("Refresh");
            Grid.SetColumn(refresh, 2);
            refresh.VerticalAlignment = VerticalAlignment.Center;
            BindPath(refresh, InputElement.IsEnabledProperty, "!IsLoading");
            BindPath(refresh, Button.CommandProperty, "RefreshDataCommand");

            header.Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                Children = { titles, alertChip, refresh },
            };
            return header;
        }

        private static Control BuildBody(NameScope nameScope)
        {
            var body = new StackPanel { Margin = new Thickness(20), Spacing = 14 };

            var loading = Card(ResourceText("Loading the yard…", 13, "RspCreamDim"));
            BindPath(loading, Visual.IsVisibleProperty, "IsLoading");
            body.Children.Add(loading);

            var errorDetail = new TextBlock
            {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new ImmutableSolidColorBrush(0xFFFFD6D6),
            };
            BindPath(errorDetail, TextBlock.TextProperty, "LoadError");

            var retry = GhostButton("Retry");
            retry.HorizontalAlignment = HorizontalAlignment.Left;
            BindPath(retry, Button.CommandProperty, "RefreshDataCommand");

            var error = Card(new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Couldn't load the yard",
                        FontSize = 15,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = new ImmutableSolidColorBrush(0xFFFFB4B4),
                    },
                    errorDetail,
                    retry,
                },
            });
            BindPath(error, Visual.IsVisibleProperty, "LoadError", StringConverters.IsNotNullOrEmpty);
            error.BorderBrush = new ImmutableSolidColorBrush(0xFFF87171);
            body.Children.Add(error);

            var emptyHint = ResourceText(
                "Once a layout has a classification, staging, or interchange yard you'll see the yard diagram, track occupancy, the switchlist, and inbound / outbound trains here.",
                12,
                "RspCreamDim");
            emptyHint.TextWrapping = TextWrapping.Wrap;

            var emptyState = Card(new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    ResourceText("No yard yet", 16, "RspCream", FontWeight.SemiBold),
                    emptyHint,
                },
            });
            emptyState.Bind(Visual.IsVisibleProperty, new MultiBinding
            {
                Converter = BoolConverters.And,
                Bindings =
                {
                    new Binding("!IsLoading"),
                    new Binding("!HasYard"),
                    new Binding("LoadError") { Converter = StringConverters.IsNullOrEmpty },
                },
            });
            body.Children.Add(emptyState);

            body.Children.Add(BuildLoadedPanel(nameScope));
            return body;
        }

        private static Control BuildLoadedPanel(NameScope nameScope)
        {
            var loaded = new StackPanel { Spacing = 14 };
            BindPath(loaded, Visual.IsVisibleProperty, "HasYard");

            var kpis = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel?>(() => BuildKpiItemsPanel()),
                ItemTemplate = new FuncDataTemplate<YardKpi>((_, _) => BuildKpiCard()),
            };
            BindPath(kpis, ItemsControl.ItemsSourceProperty, "Kpis");
            var kpiCard = Card(kpis);
            kpiCard.Padding = new Thickness(8);
            loaded.Children.Add(kpiCard);

            var occupancyCard = BuildOccupancyCard();
            Grid.SetColumn(occupancyCard, 2);
            loaded.Children.Add(new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("2*,14,*"),
                Children = { BuildDiagramCard(nameScope), occupancyCard },
            });

            var arrivalDepartureCard = BuildArrivalDepartureCard();
            Grid.SetColumn(arrivalDepartureCard, 2);
            loaded.Children.Add(new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,14,*"),
                Children = { BuildClassificationCard(), arrivalDepartureCard },
            });

            loaded.Children.Add(BuildInventoryCard());
            return loaded;
        }

        private static Control BuildDiagramCard(NameScope nameScope)
        {
            var titles = new StackPanel
            {
                Children =
                {
                    ResourceText("Yard Diagram", 14, "RspCream", FontWeight.SemiBold),
                    ResourceText("Live track occupancy", 11, "RspCreamMuted"),
                },
            };

            var trackCount = ResourceText(null, 11, "RspAccent", FontWeight.SemiBold);
            BindPath(trackCount, TextBlock.TextProperty, "MapSourceLabel");

            var trackCountChip = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 3),
                Background = new ImmutableSolidColorBrush(0x1FE8B04B),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = trackCount,
            };
            Grid.SetColumn(trackCountChip, 1);

            var recenter = GhostButton("↻");
            Grid.SetColumn(recenter, 2);
            recenter.VerticalAlignment = VerticalAlignment.Center;
            BindPath(recenter, Button.CommandProperty, "RefreshMapCommand");

            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                Margin = new Thickness(16, 14, 16, 10),
                Children = { titles, trackCountChip, recenter },
            };
            DockPanel.SetDock(header, Dock.Top);

            var offlineSubtext = new TextBlock
            {
                FontSize = 10,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new ImmutableSolidColorBrush(0xFFFFD6D6),
            };
            BindPath(offlineSubtext, TextBlock.TextProperty, "MapUnavailableReason");
            BindPath(offlineSubtext, Visual.IsVisibleProperty, "MapUnavailableReason", StringConverters.IsNotNullOrEmpty);

            var offlineBanner = new Border
            {
                Background = new ImmutableSolidColorBrush(0x33D14B4B),
                BorderBrush = new ImmutableSolidColorBrush(0xFFD14B4B),
                BorderThickness = new Thickness(0, 1, 0, 1),
                Padding = new Thickness(16, 8),
                Child = new StackPanel
                {
                    Spacing = 2,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "⚠  LIVE FEED UNAVAILABLE",
                            FontWeight = FontWeight.Bold,
                            FontSize = 13,
                            Foreground = new ImmutableSolidColorBrush(0xFFFFB4B4),
                        },
                        new TextBlock
                        {
                            Text = "The live operations feed is down or stale. The diagram shows NO live occupancy — do not read it as current. The track list shows the recorded inventory.",
                            FontSize = 11,
                            TextWrapping = TextWrapping.Wrap,
                            Foreground = new ImmutableSolidColorBrush(0xFFFFD6D6),
                        },
                        offlineSubtext,
                    },
                },
            };
            DockPanel.SetDock(offlineBanner, Dock.Top);
            BindPath(offlineBanner, Visual.IsVisibleProperty, "MapUnavailable");

            var lastRefresh = ResourceText(null, 11, "RspCreamDim");
            DockPanel.SetDock(lastRefresh, Dock.Bottom);
            BindPath(lastRefresh, TextBlock.TextProperty, "MapStatus");
            lastRefresh.TextWrapping = TextWrapping.Wrap;
            lastRefresh.Margin = new Thickness(16, 8, 16, 12);

            var yardScene = new TrackEditorControl { Name = "YardScene" };
            nameScope.Register("YardScene", yardScene);

            var sceneHost = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF0A0E1A),
                MinHeight = 300,
                Child = yardScene,
            };

            var card = Card(new DockPanel
            {
                Children = { header, offlineBanner, lastRefresh, sceneHost },
            });
            card.Padding = new Thickness(0);
            return card;
        }

        private static Control BuildOccupancyCard()
        {
            var title = ResourceText("Track Occupancy", 14, "RspCream", FontWeight.SemiBold);
            DockPanel.SetDock(title, Dock.Top);
            title.Margin = new Thickness(0, 0, 0, 10);

            var occupancies = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<YardTrackOccupancy>((_, _) => BuildTrackOccupancyRow()),
            };
            BindPath(occupancies, ItemsControl.ItemsSourceProperty, "Occupancy");

            var list = new ScrollViewer
            {
                MaxHeight = 360,
                Content = new StackPanel
                {
                    Children =
                    {
                        occupancies,
                        EmptyListText("No tracks in this yard.", 12, "RspCreamDim", "Occupancy.Count"),
                    },
                },
            };

            return Card(new DockPanel { Children = { title, list } });
        }

        private static Control BuildClassificationCard()
        {
            var cuts = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<YardClassificationCut>((_, _) => BuildClassificationCutRow()),
            };
            BindPath(cuts, ItemsControl.ItemsSourceProperty, "Classification");

            return Card(new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    ResourceText("Classification Work", 14, "RspCream", FontWeight.SemiBold),
                    cuts,
                    EmptyListText("No cars waiting to be classified.", 12, "RspCreamDim", "Classification.Count"),
                },
            });
        }

        private static Control BuildArrivalDepartureCard()
        {
            return Card(new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    ResourceText("Arrival / Departure", 14, "RspCream", FontWeight.SemiBold),
                    TrainSection(
                        "INBOUND",
                        0xFF38BDF8,
                        "Inbound",
                        new FuncDataTemplate<YardTrain>((_, _) => BuildInboundTrainRow()),
                        "No inbound trains."),
                    TrainSection(
                        "OUTBOUND",
                        0xFF34D399,
                        "Outbound",
                        new FuncDataTemplate<YardTrain>((_, _) => BuildOutboundTrainRow()),
                        "No outbound trains building."),
                },
            });
        }

        private static StackPanel TrainSection(string heading, uint headingColor, string trainsPath, IDataTemplate template, string emptyText)
        {
            var trains = new ItemsControl { ItemTemplate = template };
            BindPath(trains, ItemsControl.ItemsSourceProperty, trainsPath);

            return new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    new TextBlock
                    {
                        Text = heading,
                        FontSize = 10,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = new ImmutableSolidColorBrush(headingColor),
                    },
                    trains,
                    EmptyListText(emptyText, 11, "RspCreamMuted", trainsPath + ".Count"),
                },
            };
        }

        private static Control BuildInventoryCard()
        {
            var groups = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<YardInventoryGroup>((_, _) => BuildInventoryGroupRow()),
            };
            BindPath(groups, ItemsControl.ItemsSourceProperty, "InventoryByTrack");

            return Card(new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    ResourceText("Car Inventory", 14, "RspCream", FontWeight.SemiBold),
                    groups,
                    EmptyListText("No cars in the yard.", 12, "RspCreamDim", "InventoryByTrack.Count"),
                },
            });
        }

        private static Control BuildTrackDrawer()
        {
            var overlay = new Grid();
            BindPath(overlay, Visual.IsVisibleProperty, "TrackDrawerOpen");

            var scrim = new Button
            {
                Background = new ImmutableSolidColorBrush(0x88000000),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0),
            };
            BindPath(scrim, Button.CommandProperty, "CloseTrackDrawerCommand");
            overlay.Children.Add(scrim);

            var drawer = new Border
            {
                Width = 380,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            BindResource(drawer, Border.BackgroundProperty, "RspPanel");
            BindResource(drawer, Border.BorderBrushProperty, "RspGlassBorder");
            drawer.BorderThickness = new Thickness(1, 0, 0, 0);

            var trackName = ResourceText(null, 18, "RspCream", FontWeight.SemiBold);
            trackName.Bind(TextBlock.TextProperty, new Binding("TrackDetail.TrackName") { FallbackValue = "Track" });
            trackName.TextTrimming = TextTrimming.CharacterEllipsis;

            var titles = new StackPanel
            {
                Children =
                {
                    ResourceText("YARD TRACK", 10, "RspAccent", FontWeight.SemiBold),
                    trackName,
                },
            };

            var close = GhostButton("✕");
            Grid.SetColumn(close, 1);
            close.VerticalAlignment = VerticalAlignment.Top;
            BindPath(close, Button.CommandProperty, "CloseTrackDrawerCommand");

            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 0, 0, 12),
                Children = { titles, close },
            };
            DockPanel.SetDock(header, Dock.Top);

            var loadingDetail = ResourceText("Loading track detail…", 12, "RspCreamDim");
            DockPanel.SetDock(loadingDetail, Dock.Top);
            BindPath(loadingDetail, Visual.IsVisibleProperty, "TrackDetailLoading");

            var detailScroll = new ScrollViewer { Content = BuildTrackDetail() };
            BindPath(detailScroll, Visual.IsVisibleProperty, "TrackDetail", ObjectConverters.IsNotNull);

            drawer.Child = new DockPanel
            {
                Margin = new Thickness(18),
                Children = { header, loadingDetail, detailScroll },
            };
            overlay.Children.Add(drawer);
            return overlay;
        }

        private static Control BuildTrackDetail()
        {
            var detail = new StackPanel { Spacing = 14 };
            BindPath(detail, StyledElement.DataContextProperty, "TrackDetail");

            var kind = ResourceText(null, 11, "RspCreamDim");
            BindPath(kind, TextBlock.TextProperty, "TrackType");
            kind.Margin = new Thickness(0, 0, 12, 2);

            var fill = ResourceText(null, 11, "RspCreamDim");
            fill.Margin = new Thickness(0, 0, 12, 2);
            fill.Inlines!.Add(BoundRun("CurrentCars"));
            fill.Inlines.Add(new Run("/"));
            fill.Inlines.Add(BoundRun("Capacity"));
            fill.Inlines.Add(new Run(" cars"));

            var open = ResourceText(null, 11, "RspCreamDim");
            open.Margin = new Thickness(0, 0, 12, 2);
            open.Inlines!.Add(BoundRun("AvailableSpots"));
            open.Inlines.Add(new Run(" open"));

            detail.Children.Add(new WrapPanel { Children = { kind, fill, open } });

            var accepts = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel?>(() => BuildAcceptsItemsPanel()),
                ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildAcceptsChip()),
            };
            BindPath(accepts, ItemsControl.ItemsSourceProperty, "AcceptedCarTypes");

            var acceptsSection = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    ResourceText("ACCEPTS", 10, "RspCreamMuted", FontWeight.SemiBold),
                    accepts,
                },
            };
            BindPath(acceptsSection, Visual.IsVisibleProperty, "AcceptedCarTypes.Count");
            detail.Children.Add(acceptsSection);

            var carsHeading = ResourceText(null, 10, "RspCreamMuted", FontWeight.SemiBold);
            carsHeading.Inlines!.Add(new Run("CARS ON TRACK ("));
            carsHeading.Inlines.Add(BoundRun("Cars.Count"));
            carsHeading.Inlines.Add(new Run(")"));

            var cars = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<YardCar>((_, _) => BuildTrackCarRow()),
            };
            BindPath(cars, ItemsControl.ItemsSourceProperty, "Cars");

            detail.Children.Add(new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    carsHeading,
                    cars,
                    EmptyListText("Track is empty.", 12, "RspCreamDim", "Cars.Count"),
                },
            });

            return detail;
        }

        private static Panel BuildKpiItemsPanel() => (Panel)ItemTemplates.KpiItemsPanel(null!);

        private static Control BuildKpiCard() => (Control)ItemTemplates.KpiCard(null!);

        private static Control BuildTrackOccupancyRow() => (Control)ItemTemplates.TrackOccupancyRow(null!);

        private static Control BuildClassificationCutRow()
        {
            var row = ResourceText(null, 12, "RspCream");
            row.Inlines!.Add(BoundRun("BlockName"));
            row.Inlines.Add(new Run(" · "));
            row.Inlines.Add(BoundRun("CarCount"));
            row.Inlines.Add(new Run(" cars, "));
            row.Inlines.Add(BoundRun("LoadedCount"));
            row.Inlines.Add(new Run(" loaded · "));
            var priority = BoundRun("Priority");
            BindPath(priority, Run.ForegroundProperty, "Priority", YardmasterConverters.PriorityBrush);
            row.Inlines.Add(priority);
            return row;
        }

        private static Control BuildInboundTrainRow() => BuildTrainRow();

        private static Control BuildOutboundTrainRow() => BuildTrainRow();

        private static Control BuildTrainRow()
        {
            var row = ResourceText(null, 12, "RspCream");
            row.Inlines!.Add(BoundRun("TrainSymbol"));
            row.Inlines.Add(new Run(" · "));
            row.Inlines.Add(BoundRun("StatusHeadline"));
            row.Inlines.Add(new Run(" · "));
            row.Inlines.Add(BoundRun("CarCount"));
            row.Inlines.Add(new Run(" cars"));
            return row;
        }

        private static Control BuildInventoryGroupRow()
        {
            var row = ResourceText(null, 12, "RspCream");
            row.Inlines!.Add(BoundRun("TrackName"));
            row.Inlines.Add(new Run(" — "));
            row.Inlines.Add(BoundRun("Count"));
            row.Inlines.Add(new Run(" cars"));
            return row;
        }

        private static Panel BuildAcceptsItemsPanel() => new WrapPanel();

        private static Control BuildAcceptsChip() => new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5, 2),
            Margin = new Thickness(0, 0, 4, 4),
            Background = new ImmutableSolidColorBrush(0x0DFFF8EB),
            Child = BoundText(""),
        };

        private static Control BuildTrackCarRow()
        {
            var row = ResourceText(null, 12, "RspCream");
            row.Inlines!.Add(BoundRun("ReportingMarks"));
            row.Inlines.Add(new Run(" · "));
            row.Inlines.Add(BoundRun("CarType"));
            row.Inlines.Add(new Run(" · "));
            row.Inlines.Add(BoundRun("LoadState"));
            return row;
        }

        private static TextBlock BoundText(string path)
        {
            var text = ResourceText(null, 10, "RspCreamDim");
            BindPath(text, TextBlock.TextProperty, path);
            return text;
        }

        private static Border Card(Control child)
        {
            var card = new Border { Child = child };
            card.Classes.Add("card");
            return card;
        }

        private static Button GhostButton(string content)
        {
            var button = new Button { Content = content };
            button.Classes.Add("ghost");
            return button;
        }

        private static TextBlock ResourceText(string? text, double fontSize, string brushKey, FontWeight fontWeight = FontWeight.Normal)
        {
            var block = new TextBlock { Text = text, FontSize = fontSize, FontWeight = fontWeight };
            BindResource(block, TextBlock.ForegroundProperty, brushKey);
            return block;
        }

        private static TextBlock EmptyListText(string text, double fontSize, string brushKey, string countPath)
        {
            var block = ResourceText(text, fontSize, brushKey);
            BindPath(block, Visual.IsVisibleProperty, countPath, YardmasterConverters.IsEmpty);
            return block;
        }

        private static Run BoundRun(string path)
        {
            var run = new Run();
            BindPath(run, Run.TextProperty, path);
            return run;
        }

        private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path, IValueConverter? converter = null)
        {
            target.Bind(property, new Binding(path) { Converter = converter });
        }

        private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
        {
            target.Bind(property, target.GetResourceObservable(key));
        }
    }
}
