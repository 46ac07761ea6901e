/*
 * Gives the conductor view a new view model as its data context, and supplies a shared template
 * that shows each item as a small wrapping text line.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

public partial class ConductorView : UserControl
{
    internal static readonly IDataTemplate LineTemplate = new FuncDataTemplate<object>((_, _) => BuildLine());

    public ConductorView()
    {
        AvaloniaXamlLoader.Load(this);
        DataContext = new ConductorViewModel();
    }

    private static TextBlock BuildLine()
    {
        var line = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 1, 0, 1)
        };
        // A binding with no path binds to the line's own data context, so the line shows the
        // templated item itself.
        line.Bind(TextBlock.TextProperty, new Binding());
        // The colour follows the "RspAccent" resource as seen from the line's place in the tree,
        // so it updates when that resource changes.
        line.Bind(TextBlock.ForegroundProperty, line.GetResourceObservable("RspAccent"));
        return line;
    }
}
