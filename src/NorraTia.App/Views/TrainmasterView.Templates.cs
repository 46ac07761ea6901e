/*
 * Builds, in code, the item panels and the per-item data template for laying out stat cards. The
 * stat template turns each StatViewModel into a bordered card of value, label and hint, bound to
 * the item's data context. The panel templates supply wrapping layouts, one with a fixed 200-unit
 * item width. Each template makes new controls every time it is applied.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views
{
    public partial class TrainmasterView : UserControl
    {
        private static ITemplate<Panel?> CreateStatItemsPanel()
        {
            return new FuncTemplate<Panel?>(() =>
            {
                var panel = new WrapPanel();
                // Style priority lets a local value override the 200 width.
                panel.SetValue(WrapPanel.ItemWidthProperty, 200d, BindingPriority.Style);
                return panel;
            });
        }

        private static IDataTemplate CreateStatTemplate()
        {
            // Both template arguments are ignored, and the bindings resolve against the data
            // context given to the returned border.
            return new FuncDataTemplate<StatViewModel>((_, _) =>
            {
                var value = new TextBlock
                {
                    FontSize = 22,
                    FontWeight = FontWeight.SemiBold
                };
                value.Bind(TextBlock.TextProperty, new Binding(nameof(StatViewModel.Value)));
                // The converter maps Tone to a brush, so the value's colour follows the stat's
                // tone.
                value.Bind(TextBlock.ForegroundProperty, new Binding(nameof(StatViewModel.Tone))
                {
                    Converter = ToneBrushConverter.Instance
                });

                var label = new TextBlock
                {
                    FontSize = 11
                };
                label.Bind(TextBlock.TextProperty, new Binding(nameof(StatViewModel.Label)));
                // A resource observable re-applies the brush if the resource changes later.
                label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("RspCreamDim"));

                var hint = new TextBlock
                {
                    FontSize = 10
                };
                hint.Bind(TextBlock.TextProperty, new Binding(nameof(StatViewModel.Hint)));
                hint.Bind(TextBlock.ForegroundProperty, hint.GetResourceObservable("RspCreamMuted"));
                // Hides the hint when Hint is null or empty, so no blank line is left under the
                // label.
                hint.Bind(Visual.IsVisibleProperty, new Binding(nameof(StatViewModel.Hint))
                {
                    Converter = StringConverters.IsNotNullOrEmpty
                });

                var stack = new StackPanel
                {
                    Spacing = 2
                };
                stack.Children.Add(value);
                stack.Children.Add(label);
                stack.Children.Add(hint);

                // Right and bottom margins of 10 space the cards apart in a wrap panel, and the
                // stat class lets styles give the card its look.
                var border = new Border
                {
                    Margin = new Thickness(0, 0, 10, 10),
                    Child = stack
                };
                border.Classes.Add("stat");
                return border;
            });
        }

        private static ITemplate<Panel?> CreateWrapItemsPanel()
        {
            // Has no fixed item width, so each item keeps its own measured size.
            return new FuncTemplate<Panel?>(() => new WrapPanel());
        }
    }
}
