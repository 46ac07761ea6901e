/*
 * Static factory methods build controls in code whose bindings resolve by property name against
 * whatever data context each control receives, so the same control can show any object with
 * matching properties. The config-entry panel stacks a label, a text box, a check box, a combo box
 * and a hint. Boolean flags on the entry switch each of these parts on or off. The combo box
 * renders its options through the enum-option factory.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using NorraTia.App.TrackEditor;
using NorraTia.App.TrackEditor.Model;

namespace NorraTia.App.Views
{
    public partial class MainView : UserControl
    {
        public MainView()
        {
            // Loads the layout declared in the view's markup, so it must run before anything in
            // the view is used.
            InitializeComponent();
        }

        /// <summary>
        /// The binding has a path but no source, so the text follows the DisplayName of the data
        /// context the block inherits.
        /// </summary>
        private static Control CreateDisplayNameItem()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            return text;
        }

        private static Control CreateNameItem()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Name"));
            return text;
        }

        private static Control CreateConfigEntry()
        {
            // The bottom margin of 4 separates stacked entries, and the spacing of 2 separates the
            // parts inside one entry.
            var panel = new StackPanel
            {
                Spacing = 2,
                Margin = new Thickness(0, 0, 0, 4)
            };

            var label = new TextBlock();
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            // Pulling the brush as a resource observable keeps the colour in step if the resource
            // changes later.
            label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("RspCreamMuted"));
            label.FontSize = 11;
            // The "!" prefix negates IsBool, so boolean entries hide this label and show it as the
            // check box content instead.
            label.Bind(Visual.IsVisibleProperty, new Binding("!IsBool"));
            panel.Children.Add(label);

            var textBox = new TextBox();
            // With TwoWay mode, typed text is written back to Value.
            textBox.Bind(TextBox.TextProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
            textBox.FontSize = 12;
            textBox.Bind(Visual.IsVisibleProperty, new Binding("IsText"));
            panel.Children.Add(textBox);

            var checkBox = new CheckBox();
            checkBox.Bind(ContentControl.ContentProperty, new Binding("Label"));
            checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("BoolValue") { Mode = BindingMode.TwoWay });
            checkBox.FontSize = 12;
            checkBox.Bind(Visual.IsVisibleProperty, new Binding("IsBool"));
            checkBox.Bind(CheckBox.ForegroundProperty, checkBox.GetResourceObservable("RspCreamMuted"));
            panel.Children.Add(checkBox);

            var comboBox = new ComboBox();
            comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));
            // With TwoWay mode, picking an item writes it to SelectedOption.
            comboBox.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedOption") { Mode = BindingMode.TwoWay });
            comboBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            comboBox.FontSize = 12;
            comboBox.Bind(Visual.IsVisibleProperty, new Binding("IsEnum"));
            // Each option gets a fresh text block from CreateEnumOptionItem, showing that option's
            // Label.
            comboBox.ItemTemplate = new FuncDataTemplate<ConfigEnumOption>((_, _) => CreateEnumOptionItem());
            panel.Children.Add(comboBox);

            var hint = new TextBlock();
            hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
            hint.Bind(TextBlock.ForegroundProperty, hint.GetResourceObservable("RspFix"));
            hint.FontSize = 10;
            hint.TextWrapping = TextWrapping.Wrap;
            // The hint is hidden unless HasHint is true, so entries without one take no extra
            // space.
            hint.Bind(Visual.IsVisibleProperty, new Binding("HasHint"));
            panel.Children.Add(hint);

            return panel;
        }

        private static Control CreateEnumOptionItem()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Label"));
            return text;
        }
    }
}
