using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views {
    /// <summary>
    /// YardmasterView
    /// </summary>
    public partial class YardmasterView : UserControl {
        private partial class ItemTemplates {
            public static object KpiItemsPanel(IServiceProvider param) {
                var panel = new UniformGrid();
                panel.SetValue(UniformGrid.ColumnsProperty, 6, BindingPriority.Template);
                return panel;
            }

            public static object KpiCard(IServiceProvider param) {
                var panel = new StackPanel();
                panel.Margin = new Thickness(8d, 6d, 8d, 6d);

                var label = new TextBlock();
                panel.Children.Add(label);
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                label.FontSize = 11d;
                label.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("RspCreamMuted"));

                var kpi = new TextBlock();
                panel.Children.Add(kpi);
                kpi.Bind(TextBlock.TextProperty, new Binding("Value"));
                kpi.FontSize = 22d;
                kpi.FontWeight = FontWeight.SemiBold;
                kpi.Bind(TextBlock.ForegroundProperty, new Binding("Tone") { Converter = YardmasterConverters.KpiToneBrush });

                return panel;
            }

            public static object TrackOccupancyRow(IServiceProvider param) {
                var button = new Button();
                button.Classes.Add("track");
                button.Bind(Button.CommandProperty, new Binding("DataContext.OpenTrackCommand") {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
                });
                button.Bind(Button.CommandParameterProperty, new Binding());

                var content = new StackPanel();
                button.Content = content;
                content.Spacing = 4d;

                var header = new Grid();
                content.Children.Add(header);
                header.ColumnDefinitions = new ColumnDefinitions("*,Auto");

                var name = new TextBlock();
                header.Children.Add(name);
                Grid.SetColumn(name, 0);
                name.Bind(TextBlock.TextProperty, new Binding("TrackName"));
                name.FontSize = 13d;
                name.FontWeight = FontWeight.SemiBold;
                name.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("RspCream"));
                name.TextTrimming = TextTrimming.CharacterEllipsis;

                var meters = new TextBlock();
                header.Children.Add(meters);
                Grid.SetColumn(meters, 1);
                meters.FontSize = 11d;
                meters.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("RspCreamDim"));

                var occupied = new Run();
                occupied.Bind(Run.TextProperty, new Binding("CurrentCars"));
                meters.Inlines!.Add(occupied);

                var separator = new Run();
                separator.Text = "/";
                meters.Inlines.Add(separator);

                var total = new Run();
                total.Bind(Run.TextProperty, new Binding("Capacity"));
                meters.Inlines.Add(total);

                var occupancy = new ProgressBar();
                content.Children.Add(occupancy);
                occupancy.Minimum = 0d;
                occupancy.Maximum = 100d;
                occupancy.Bind(RangeBase.ValueProperty, new Binding("UtilizationPercent"));
                occupancy.Height = 5d;
                occupancy.Bind(TemplatedControl.ForegroundProperty, new Binding("OccupancyTone") { Converter = YardmasterConverters.OccupancyToneBrush });
                occupancy.Background = new ImmutableSolidColorBrush(0x33FFFFFFu);

                var lastRun = new TextBlock();
                content.Children.Add(lastRun);
                lastRun.Bind(TextBlock.TextProperty, new Binding("TrackType"));
                lastRun.FontSize = 10d;
                lastRun.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("RspCreamMuted"));

                return button;
            }
        }
    }
}
